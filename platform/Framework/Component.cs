/*
 * Attributes that tag component classes with a name and a type, and methods with a method type,
 * each keeping only the string passed to its constructor. Also holds the lifecycle and
 * instance-information interfaces a component implements, and the two instance kinds.
 */
using System;

namespace TrackIt.Framework.Component
{
    /// <summary>
    /// Limited to classes; without AllowMultiple, a class can carry it only once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentNameAttribute : Attribute
    {
        public ComponentNameAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentTypeAttribute : Attribute
    {
        public ComponentTypeAttribute(string type) { Type = type; }
        public string Type { get; private set; }
    }

    /// <summary>
    /// Limited to methods, once per method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ComponentMethodTypeAttribute : Attribute
    {
        public ComponentMethodTypeAttribute(string methodType) { MethodType = methodType; }
        public string MethodType { get; private set; }
    }

    /// <summary>
    /// Lifecycle of a component in its host.
    /// </summary>
    public interface IComponent
    {
        void OnInit(object initData);
        void OnReinit(object initData);
        void OnRegister();
        void OnRelease();
        void OnDispose();
    }

    public interface IFrameworkComponent
    {
        InstanceInformation GetInstanceInformation();
    }

    /// <summary>
    /// The component's name and the machine it runs on.
    /// </summary>
    [Serializable]
    public class InstanceInformation
    {
        /// <summary>
        /// The properties have private setters, so both values are fixed here; the class is marked
        /// Serializable, so it can be serialized with them.
        /// </summary>
        public InstanceInformation(string componentName, string machineName)
        {
            ComponentName = componentName;
            MachineName = machineName;
        }

        public string ComponentName { get; private set; }
        public string MachineName { get; private set; }
    }

    /// <summary>
    /// Dynamic is the first member, so a default ComponentInstanceType value is Dynamic.
    /// </summary>
    public enum ComponentInstanceType
    {
        Dynamic,
        Service,
    }
}
