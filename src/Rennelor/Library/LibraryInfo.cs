using UnityEngine;
using System;

namespace Rennelor.Library
{
    /// <summary>
    /// One per class, not inherited, so each library class states its own name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class LibraryInfo : System.Attribute
    {
        /// <summary>
        /// Constructor of our Libraryinfo attribute 
        /// </summary>
        /// <param name="name">Name of the library. Use the class name for consistency</param>
        /// <param name="version">Current version of the library</param>
        public LibraryInfo(string name, float version, string currentProject, string notes = "")
        {
            Name = name;
            Version = version;
            CurrentProject = currentProject;
            Notes = notes;
        }

        /// <summary>
        /// Name of our attribute / library 
        /// </summary>
        public string Name;

        /// <summary>
        /// Version number of our library 
        /// </summary>
        public float Version;

        public string CurrentProject;

        public string Notes;
    }
}
