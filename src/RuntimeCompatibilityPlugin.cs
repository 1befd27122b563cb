/*
 * Harmony patches RoundManager's SyncScrapValuesClientRpc, found by reflection when the plugin
 * starts. The prefix resolves each synced network reference to its game object and adds a filled
 * ScanNodeProperties component wherever none exists in that object's hierarchy. The postfix, when
 * the call carried at least one reference, sets the Dawn round-loading handler's static gate flag
 * to true if it is still false and four steps are registered. All game and Dawn types are reached
 * by name through the reflection helpers, and each step quietly stops when a type or member is
 * absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace LethalQuantitiesFixed
{
    [BepInPlugin(PluginGuid, "LethalQuantitiesFixed Runtime Compatibility", PluginVersion)]
    public sealed class RuntimeCompatibilityPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "GalnoRex.LethalQuantitiesFixed.RuntimeCompatibility";
        private const string PluginVersion = "1.0.5";
        private const string HarmonyId = "GalnoRex.LethalQuantitiesFixed.SpawnedItemScanNodes";

        /// <summary>
        /// The type name and static field names of the Dawn handler that
        /// ReleaseDawnRoundLoadingGate reads and writes; if the type or either field is absent, the
        /// release is skipped.
        /// </summary>
        private const string DawnRoundLoadingHandlerType = "Dawn.RoundLoadingStepRegistrationHandler";
        private const string DawnRoundLoadingGateField = "scrapAndMapObjectsSpawned";
        private const string DawnOrderedLoadingStepsField = "orderedRoundLoadingSteps";

        /// <summary>
        /// Static so the static Harmony callbacks can log; it stays null until Awake runs, and
        /// LogInfo and LogWarning drop messages until then.
        /// </summary>
        private static ManualLogSource logSource;

        /// <summary>
        /// Stays null when the target method is not found or patching throws before the instance is
        /// created.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            logSource = Logger;

            try
            {
                // A null RoundManager type flows into FindSyncScrapValuesMethod and comes back as
                // null, so one check covers both a missing class and a missing method.
                MethodInfo scrapSyncMethod = FindSyncScrapValuesMethod(FindLoadedType("RoundManager"));
                if (scrapSyncMethod == null)
                {
                    Logger.LogError("RoundManager.SyncScrapValuesClientRpc was not found; spawned store-item compatibility is inactive.");
                    return;
                }

                // Both callbacks are private static, so the lookup needs NonPublic and Static
                // flags.
                MethodInfo prefix = typeof(RuntimeCompatibilityPlugin).GetMethod(nameof(BeforeSyncScrapValuesClientRpc), BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo postfix = typeof(RuntimeCompatibilityPlugin).GetMethod(nameof(AfterSyncScrapValuesClientRpc), BindingFlags.Static | BindingFlags.NonPublic);
                harmony = new Harmony(HarmonyId);
                // The prefix runs before the original RPC body and the postfix after it, and each
                // receives the original arguments as __args.
                harmony.Patch(scrapSyncMethod, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                Logger.LogInfo("Enabled spawned store-item scan-node compatibility.");
            }
            catch (Exception exception)
            {
                // The exception is unwrapped so the log shows the inner cause rather than the
                // reflection wrapper.
                Logger.LogError("Could not enable spawned store-item compatibility: " + UnwrapException(exception));
            }
        }

        /// <summary>
        /// A gate release is attempted only when the first argument is a non-empty array, so a sync
        /// with no items leaves Dawn's flag untouched; errors become warnings and never propagate
        /// into the game's RPC.
        /// </summary>
        private static void AfterSyncScrapValuesClientRpc(object[] __args)
        {
            try
            {
                Array netIds = __args != null && __args.Length > 0 ? __args[0] as Array : null;
                if (netIds == null || netIds.Length == 0)
                {
                    return;
                }

                ReleaseDawnRoundLoadingGate();
            }
            catch (Exception exception)
            {
                LogWarning("Failed while checking DawnLib's round-loading gate: " + UnwrapException(exception));
            }
        }

        /// <summary>
        /// Forces the handler's static boolean gate to true only when every check passes: the type
        /// is loaded, the ordered-steps field holds an ICollection of exactly four entries, the
        /// gate field is a bool, and it is currently false. Any failed check returns silently.
        /// </summary>
        private static void ReleaseDawnRoundLoadingGate()
        {
            Type handlerType = FindLoadedType(DawnRoundLoadingHandlerType);
            if (handlerType == null)
            {
                return;
            }

            FieldInfo orderedStepsField = handlerType.GetField(
                DawnOrderedLoadingStepsField,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Both fields are static, so GetValue receives null as the instance; a value that is
            // not an ICollection counts as missing.
            ICollection orderedSteps = orderedStepsField == null ? null : orderedStepsField.GetValue(null) as ICollection;

            // Example: with three or five registered steps this check fails and the gate is left
            // as it is.
            if (orderedSteps == null || orderedSteps.Count != 4)
            {
                return;
            }

            FieldInfo gateField = handlerType.GetField(
                DawnRoundLoadingGateField,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (gateField == null || gateField.FieldType != typeof(bool))
            {
                return;
            }

            // A gate that is already true is left alone, so the message below is logged only on an
            // actual change from false to true.
            if ((bool)gateField.GetValue(null))
            {
                return;
            }

            gateField.SetValue(null, true);
            LogInfo("Released DawnLib's stalled round-loading gate after scrap synchronization.");
        }

        /// <summary>
        /// Returns the first method with this exact name that has at least two parameters and an
        /// array first parameter; the callbacks then read __args[0] as network references and
        /// __args[1] as scrap values. Null comes back for a null type or when no overload matches.
        /// </summary>
        private static MethodInfo FindSyncScrapValuesMethod(Type roundManagerType)
        {
            if (roundManagerType == null)
            {
                return null;
            }

            MethodInfo[] methods = roundManagerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            foreach (MethodInfo method in methods)
            {
                if (!method.Name.Equals("SyncScrapValuesClientRpc", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length >= 2 && parameters[0].ParameterType.IsArray)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// A failure on any item ends the whole loop and is logged as a warning; the prefix returns
        /// void, so the original method still runs.
        /// </summary>
        private static void BeforeSyncScrapValuesClientRpc(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0)
                {
                    return;
                }

                Array netIds = __args[0] as Array;
                // Scrap values are optional; when the second argument is missing or not an array,
                // nodes are still added but scrapValue is left unset.
                Array scrapValues = __args.Length > 1 ? __args[1] as Array : null;
                Type scanNodeType = FindLoadedType("ScanNodeProperties");
                if (netIds == null || scanNodeType == null)
                {
                    return;
                }

                int added = 0;
                List<string> names = new List<string>();
                for (int index = 0; index < netIds.Length; index++)
                {
                    // An unresolvable reference yields null, GetMemberValue then returns null, and
                    // the check below skips the item.
                    object networkObject = ResolveNetworkObject(netIds.GetValue(index));
                    object gameObject = GetMemberValue(networkObject, "gameObject");
                    if (gameObject == null)
                    {
                        continue;
                    }

                    // If the chosen overload has a bool parameter, it receives false.
                    object existing = InvokeComponentLookup(gameObject, "GetComponentInChildren", scanNodeType);
                    if (existing != null)
                    {
                        continue;
                    }

                    object node = InvokeComponentLookup(gameObject, "AddComponent", scanNodeType);
                    if (node == null)
                    {
                        continue;
                    }

                    string name = GetSpawnedItemName(gameObject);
                    SetMemberValue(node, "headerText", name);
                    SetMemberValue(node, "subText", "Value: ");
                    SetMemberValue(node, "nodeType", 2);
                    SetMemberValue(node, "requiresLineOfSight", true);
                    SetMemberValue(node, "minRange", 1);
                    SetMemberValue(node, "maxRange", 13);
                    // Example: with five references and three values, the items at index 3 and 4
                    // get a node with no scrapValue set.
                    if (scrapValues != null && index < scrapValues.Length)
                    {
                        SetMemberValue(node, "scrapValue", scrapValues.GetValue(index));
                    }

                    added++;
                    // Example: eight nodes added keeps six names, and the check below appends ",
                    // ..." because eight exceeds six.
                    if (names.Count < 6)
                    {
                        names.Add(name);
                    }
                }

                if (added > 0)
                {
                    string summary = string.Join(", ", names.ToArray());
                    if (added > names.Count)
                    {
                        summary += ", ...";
                    }
                    LogInfo("Added missing scan data to " + added + " spawned item(s): " + summary);
                }
            }
            catch (Exception exception)
            {
                LogWarning("Failed while preparing spawned item scan data: " + UnwrapException(exception));
            }
        }

        /// <summary>
        /// Returns null for a null reference or when no TryGet call succeeds.
        /// </summary>
        private static object ResolveNetworkObject(object networkReference)
        {
            if (networkReference == null)
            {
                return null;
            }

            // Every TryGet overload is tried in turn, with null for each argument. The first one
            // with a by-ref parameter that returns true supplies the resolved object.
            MethodInfo[] methods = networkReference.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                if (!method.Name.Equals("TryGet", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                int outputIndex = -1;
                // The by-ref slot also starts as null; Invoke writes the output back into this
                // array, which is why arguments is read after the call.
                object[] arguments = new object[parameters.Length];
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (parameters[index].ParameterType.IsByRef)
                    {
                        // When several parameters are by-ref, the last one is taken as the output.
                        outputIndex = index;
                    }
                }

                if (outputIndex < 0)
                {
                    continue;
                }

                object result = method.Invoke(networkReference, arguments);
                if (result is bool && (bool)result)
                {
                    return arguments[outputIndex];
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the first overload of methodName on the game object whose first parameter is a
        /// Type, passing componentType; gameObject must not be null. Later bool parameters get
        /// false and optional ones Type.Missing so their defaults apply, while any other parameter
        /// rejects that overload. Returns the call's result, or null when no overload fits.
        /// </summary>
        private static object InvokeComponentLookup(object gameObject, string methodName, Type componentType)
        {
            MethodInfo[] methods = gameObject.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                if (!method.Name.Equals(methodName, StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(Type))
                {
                    continue;
                }

                object[] arguments = new object[parameters.Length];
                arguments[0] = componentType;
                bool supportsDefaults = true;
                for (int index = 1; index < parameters.Length; index++)
                {
                    if (parameters[index].ParameterType == typeof(bool))
                    {
                        arguments[index] = false;
                        continue;
                    }

                    if (parameters[index].IsOptional)
                    {
                        arguments[index] = Type.Missing;
                        continue;
                    }

                    supportsDefaults = false;
                    break;
                }

                if (supportsDefaults)
                {
                    return method.Invoke(gameObject, arguments);
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers itemProperties.itemName from the GrabbableObject component; when the component,
        /// properties or a non-empty name is missing, falls back to the game object's name, then to
        /// a fixed label.
        /// </summary>
        private static string GetSpawnedItemName(object gameObject)
        {
            Type grabbableType = FindLoadedType("GrabbableObject");
            if (grabbableType != null)
            {
                object grabbable = InvokeComponentLookup(gameObject, "GetComponent", grabbableType);
                object properties = GetMemberValue(grabbable, "itemProperties");
                object name = GetMemberValue(properties, "itemName");
                if (name != null && name.ToString().Length > 0)
                {
                    return name.ToString();
                }
            }

            object objectName = GetMemberValue(gameObject, "name");
            return objectName == null ? "Spawned item" : objectName.ToString();
        }

        /// <summary>
        /// Reads a named instance property, or a field when no property has that name, non-public
        /// members included; a null instance or no such member gives null.
        /// </summary>
        private static object GetMemberValue(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(instance, null);
            }

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(instance);
        }

        /// <summary>
        /// A read-only property falls through to a field with the same name; if neither exists, or
        /// the instance is null, nothing is written.
        /// </summary>
        private static void SetMemberValue(object instance, string name, object value)
        {
            if (instance == null)
            {
                return;
            }

            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, ConvertMemberValue(value, property.PropertyType), null);
                return;
            }

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(instance, ConvertMemberValue(value, field.FieldType));
            }
        }

        /// <summary>
        /// Values already of the target type pass through unchanged. For example, the int 13 for
        /// maxRange becomes 13f if that member is a float, and an unconvertible value throws into
        /// the prefix's catch.
        /// </summary>
        private static object ConvertMemberValue(object value, Type destinationType)
        {
            if (value == null || destinationType.IsInstanceOfType(value))
            {
                return value;
            }

            return Convert.ChangeType(value, destinationType);
        }

        /// <summary>
        /// Returns the first match in GetAssemblies order; an assembly that throws during lookup is
        /// skipped, and null means no loaded assembly defines the type.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Strips every nested TargetInvocationException layer that reflection Invoke adds, down to
        /// the exception thrown inside the called member.
        /// </summary>
        private static Exception UnwrapException(Exception exception)
        {
            while (exception is TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            return exception;
        }

        private static void LogInfo(string message)
        {
            if (logSource != null)
            {
                logSource.LogInfo(message);
            }
        }

        private static void LogWarning(string message)
        {
            if (logSource != null)
            {
                logSource.LogWarning(message);
            }
        }
    }
}
