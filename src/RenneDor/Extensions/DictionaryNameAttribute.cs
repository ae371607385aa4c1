/*
 * Attribute carrying one name string, fixed when the attribute is constructed.
 */
using System;

namespace MelleRix.RenneDor.Extensions {
    public class DictionaryNameAttribute : Attribute {
        public DictionaryNameAttribute(string name) {
            this.Name = name;
        }
        public string Name { get; }
    }
}
