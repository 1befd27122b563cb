// Stand-in for DawnLib's round-loading handler, another mod that is not served here: the round's
// four loading steps in order, and the gate that stays false until the scrap and map objects have
// spawned. Only the members the plug-in reads.
using System.Collections.Generic;

namespace Dawn
{
    public static class RoundLoadingStepRegistrationHandler
    {
        public static List<string> orderedRoundLoadingSteps = new List<string>
        {
            "LevelGenerated",
            "ScrapAndMapObjectsSpawned",
            "EnemiesSpawned",
            "RoundStarted",
        };

        public static bool scrapAndMapObjectsSpawned;
    }
}
