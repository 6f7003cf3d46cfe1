using System;

namespace TrackIt.Utility.CodeGeneration
{
    /// <summary>
    /// Ties a component method to the DAO method that serves it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DAOMethodAttribute : Attribute
    {
        public DAOMethodAttribute(string component, string daoMethod, string componentMethod)
        {
            Component = component;
            DAOMethod = daoMethod;
            ComponentMethod = componentMethod;
        }

        public string Component { get; private set; }
        public string DAOMethod { get; private set; }
        public string ComponentMethod { get; private set; }
    }
}
