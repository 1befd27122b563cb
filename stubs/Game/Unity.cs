// Stand-in for Unity's GameObject and Component: only what the plug-in and the example call. A
// GameObject holds its components and its child objects; the real engine is not rebuilt.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public string name { get; set; }

        // Stands in for the transform hierarchy: the objects below this one.
        public List<GameObject> children { get; } = new List<GameObject>();

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public Component GetComponent(Type type)
        {
            return components.Find(type.IsInstanceOfType);
        }

        // Searches this object, then its children depth first. The stand-in has no inactive
        // objects, so includeInactive changes nothing.
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component found = GetComponent(type);
            for (int index = 0; found == null && index < children.Count; index++)
            {
                found = children[index].GetComponentInChildren(type, includeInactive);
            }

            return found;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
    }
}
