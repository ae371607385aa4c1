/*
 * Declares an empty custom attribute with no members or usage restrictions.
 */
using System;

namespace MelleRix.RenneDor.Extensions {
    public class DictionaryIgnoreAttribute : Attribute { }
}
