/*
 * Types a component uses to declare the operations it guards. Each SecurableOperation fixes a
 * domain, name, display name and permission at construction. Subclasses of
 * ComponentSecurableOperations build their list with CreateOperation and AddOperation and expose
 * it read-only through Operations. The Localizer property hands subclasses the shared default
 * Localizer.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TrackIt.Core.Security
{
    public enum SecurableOperationPermission
    {
        /// <summary>
        /// The only member.
        /// </summary>
        Read,
    }

    public enum SecurableDataPermission
    {
        /// <summary>
        /// The only member.
        /// </summary>
        Access,
    }

    /// <summary>
    /// An operation that a user must be granted to perform.
    /// </summary>
    public class SecurableOperation
    {
        public SecurableOperation(string domain, string name, string displayName, SecurableOperationPermission permission)
        {
            Domain = domain;
            Name = name;
            DisplayName = displayName;
            Permission = permission;
        }

        public string Domain { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public SecurableOperationPermission Permission { get; private set; }
    }

    /// <summary>
    /// Base of the list of operations that a component guards.
    /// </summary>
    public class ComponentSecurableOperations
    {
        /// <summary>
        /// Grows only through AddOperation; duplicates are not checked.
        /// </summary>
        private readonly List<SecurableOperation> _operations = new List<SecurableOperation>();

        public ReadOnlyCollection<SecurableOperation> Operations
        {
            // AsReadOnly wraps the live list, so a view taken earlier also shows operations added
            // later.
            get { return _operations.AsReadOnly(); }
        }

        protected static Localization.Localizer Localizer
        {
            // The first access loads the default localizer; later accesses reuse that same
            // instance.
            get { return Localization.Localization.GetDefaultLocalizer(); }
        }

        protected void AddOperation(SecurableOperation operation)
        {
            _operations.Add(operation);
        }

        protected static SecurableOperation CreateOperation(string domain, string name, string displayName, SecurableOperationPermission permission)
        {
            return new SecurableOperation(domain, name, displayName, permission);
        }
    }
}
