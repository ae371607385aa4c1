/*
 * Tests for the DictionaryExtensions calls: copying an object's properties into a dictionary under
 * attribute-chosen names, filter expressions over rows, ${...} templates, dumps, delimited
 * strings, data tables and type conversion. Row builds a fresh row holding one value of each type
 * the filters compare, and Matches runs a single-key filter against it. Fresh rows matter because
 * a regex filter writes its named groups into the row it matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelleRix.RenneDor.Extensions;
using Xunit;

namespace RenneDor.Tests
{
    public class DictionaryExtensionsTests
    {
        /// <summary>
        /// The attributes rename Number to CODE and leave Secret out; Tags is a list, used by the
        /// template tests.
        /// </summary>
        public class Job
        {
            [DictionaryName("CODE")]
            public int Number { get; set; } = 7;
            public string ProjectBid { get; set; } = "B1";
            [DictionaryIgnore]
            public string Secret { get; set; } = "s";
            public List<string> Tags { get; set; } = new List<string> { "ab", "c" };
        }

        /// <summary>
        /// Keys are upper case because the regex test reads the group it writes back as "FIRST".
        /// </summary>
        private static Dictionary<string, object> Row() => new Dictionary<string, object>
        {
            { "NAME", "apple" }, { "INT", 3 }, { "LONG", 3L }, { "UINT", 3u }, { "ULONG", 3ul }, { "DOUBLE", 2.5 },
            { "BOOL", true }, { "GUID", Guid.Empty }, { "DATE", new DateTime(2020, 1, 2) }
        };

        private static bool Matches(string key, string filter) => Row().Filter(new Dictionary<string, string> { { key, filter } });

        [Fact]
        public void ObjectsAddTheirPropertiesByNameOrWithUnderscores()
        {
            var data = new Dictionary<string, object>();
            data.Add(new Job(), "P_", "");
            // The key comes from DictionaryName when the attribute is set, with the prefix in
            // front; Secret and Tags are not expected among the keys.
            Assert.Equal(new[] { "P_CODE", "P_ProjectBid" }, new SortedSet<string>(data.Keys));
            Assert.Equal(7, data["P_CODE"]);

            data = new Dictionary<string, object>();
            // AddWithUnderscores splits camel case with underscores and upper-cases the whole key,
            // prefix and suffix included: "x_" + "PROJECT_BID" + "_y" gives "X_PROJECT_BID_Y".
            data.AddWithUnderscores(new Job(), "x_", "_y");
            Assert.Equal(new[] { "X_CODE_Y", "X_PROJECT_BID_Y" }, new SortedSet<string>(data.Keys));

            var included = new Dictionary<string, object>();
            // Only listed properties are added, yet Secret is still absent because
            // DictionaryIgnore wins over the list; both calls write into the same dictionary, so
            // one key in each style is expected.
            included.Add(new Job(), "", "", new List<string> { "ProjectBid", "Secret" });
            included.AddWithUnderscores(new Job(), "", "", new List<string> { "ProjectBid" });
            Assert.Equal(new[] { "PROJECT_BID", "ProjectBid" }, new SortedSet<string>(included.Keys));
        }

        [Fact]
        public void FiltersCompareEachValueType()
        {
            // Strings compare in text order: "apple" is below "m" and also below "b", so ">=b"
            // fails.
            Assert.True(Matches("NAME", "<m"));
            Assert.False(Matches("NAME", ">=b"));
            Assert.True(Matches("NAME", "!=pear"));
            // Each integer type must compare by numeric value, not as text.
            Assert.True(Matches("INT", ">=3"));
            Assert.True(Matches("LONG", "<4"));
            Assert.True(Matches("UINT", "<=3"));
            Assert.False(Matches("ULONG", ">3"));
            Assert.True(Matches("DOUBLE", "=2.5"));
            // "yes" is expected to count as true; a filter with no operator tests equality, as the
            // Guid line also shows.
            Assert.True(Matches("BOOL", "yes"));
            Assert.False(Matches("BOOL", "!=true"));
            Assert.True(Matches("GUID", Guid.Empty.ToString()));
            // The filter text is parsed as a date, so 2020-01-02 is below 2020-02-01.
            Assert.True(Matches("DATE", "<2020-02-01"));
            Assert.True(Matches("INT", "$=3"));
            // The test expects 2.5 to pass "#=2".
            Assert.True(Matches("DOUBLE", "#=2"));
            // A missing key and a null value must both fail the filter rather than throw.
            Assert.False(Matches("MISSING", "=1"));
            Assert.False(new Dictionary<string, object> { { "NULL", null } }.Filter(new Dictionary<string, string> { { "NULL", "=1" } }));
        }

        [Fact]
        public void FiltersCombineWithAndOrAndRegexGroupsLandInTheRow()
        {
            // A leading "&" means every part must hold, and a leading "|" means any one part is
            // enough: 3 passes ">1 & <5", but fails "<3" because 3 is not below 3.
            Assert.True(Matches("INT", "&>1 & <5"));
            Assert.False(Matches("INT", "&>1 & <3"));
            Assert.True(Matches("INT", "|=1 | =3"));
            Assert.False(Matches("INT", "|=1 | =2"));

            var rows = new List<Dictionary<string, object>> { Row(), new Dictionary<string, object> { { "NAME", "pear" } } };
            // A "~" filter is a regular expression; the named group "first" is written into the
            // matched row, so only the apple row passes and gains FIRST = "a".
            var matched = rows.Filter(new Dictionary<string, string> { { "NAME", "~^(?<first>a)p+" } });
            Assert.Single(matched);
            Assert.Equal("a", matched[0]["FIRST"]);
            var unmatched = new List<Dictionary<string, object>>();
            // The third argument collects the rows that fail: "!~^a" fails for "apple", so that
            // row lands in unmatched.
            rows.Filter(new Dictionary<string, string> { { "NAME", "!~^a" } }, null, unmatched);
            Assert.Equal("apple", unmatched[0]["NAME"]);
        }

        [Fact]
        public void TemplatesResolveFormatsListsAndUnknownNames()
        {
            var data = new Dictionary<string, object> { { "NAME", "Ann" }, { "N", 5 }, { "TAGS", new[] { "ab", "c" } } };

            // ${N:{0:D3}} applies a format string, giving "005"; ${TAGS:@@@...@@@} repeats the
            // inner template for each element, and ${Length} of "ab" and "c" gives [2][1].
            Assert.Equal("Hi Ann 005 [2][1]", data.Resolve("Hi ${NAME} ${N:{0:D3}} ${TAGS:@@@[${Length}]@@@}"));
            // The dictionary's own NAME wins over the extra dictionary's "no"; the extra one only
            // supplies X.
            Assert.Equal("Ann X", data.Resolve("${NAME} ${X}", new Dictionary<string, object> { { "X", "X" }, { "NAME", "no" } }));
            // The flag decides what an unknown name becomes: false keeps it as bare text without
            // "${}", true removes it.
            Assert.Equal("UNKNOWN-", data.Resolve("${UNKNOWN}-", false));
            Assert.Equal("-", data.Resolve("${UNKNOWN}-", true));
            // An unclosed "${" is dropped together with the rest of the text.
            Assert.Equal("a ", data.Resolve("a ${NAME"));
            Assert.Equal("a ", new Hashtable { { "NAME", "Ann" } }.Resolve("a ${NAME", null, false));
            Assert.Equal("Ann Ann", new Hashtable { { "NAME", "Ann" } }.Resolve("${NAME} ${NAME}", null, false));

            Assert.Equal("Ann! Zed ", data.Resolve2("${NAME}! ${LAST} ${NONE}", new Dictionary<string, object> { { "LAST", "Zed" } }, true));

            // ResolveAll follows the chain in any order: C is "z", so B becomes "zy" and A becomes
            // "zyx".
            var chain = new Dictionary<string, object> { { "A", "${B}x" }, { "B", "${C}y" }, { "C", "z" } };
            chain.ResolveAll();
            Assert.Equal("zyx", chain["A"]);
        }

        [Fact]
        public void DumpDelimitedStringAndDataTable()
        {
            var data = new Dictionary<string, object> { { "B", "x\ny\\z" }, { "A", 1 }, { "D", new DateTime(2020, 1, 2, 3, 4, 5) } };

            // Dump sorts by key, shows each value's type name, writes dates as yyyy/MM/dd HH:mm:ss
            // and leaves newlines raw.
            Assert.Equal("A (Int32) = 1\nB (String) = x\ny\\z\nD (DateTime) = 2020/01/02 03:04:05\n", data.Dump());
            // Here the newline becomes "\n" and each backslash is doubled, so a value cannot break
            // the separator format.
            Assert.Equal("A=1;B=x\\ny\\\\z;D=2020/01/02 03:04:05", data.ToDelimitedString(";"));
            // The regex picks keys case-insensitively, so "^[ad]$" keeps A and D.
            Assert.Equal("A=1|D=2020/01/02 03:04:05", data.ToDelimitedString("|", "^[ad]$"));

            var first = new Dictionary<string, object> { { "A", 1 }, { "B", 2 } };
            var second = new Dictionary<string, object> { { "A", 3 } };
            // The table gets the union of the columns, stores values as strings and gives an empty
            // string for a missing cell, without adding that key to the source dictionary.
            var table = new List<Dictionary<string, object>> { first, second }.ToDataTable();
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("2", table.Rows[0]["B"]);
            Assert.Equal("", table.Rows[1]["B"]);
            Assert.False(second.ContainsKey("B"));

            var empty = new Dictionary<string, object> { { "A", null } };
            Assert.Equal("A=", empty.ToDelimitedString(";"));
            Assert.Equal("", new List<Dictionary<string, object>> { empty }.ToDataTable().Rows[0]["A"]);
            // A null value reads as DateTime.MinValue rather than throwing.
            Assert.Equal(DateTime.MinValue, empty.GetDateTime("A"));
        }

        [Fact]
        public void ObjectsConvertFillTemplatesAndGiveDefaults()
        {
            Assert.Equal(12, "12".ConvertToDesiredType("Int32"));
            // A failed conversion gives the type's default, 0 for Int32, while DateTime falls back
            // to 1 January 1980.
            Assert.Equal(0, "twelve".ConvertToDesiredType("Int32"));
            Assert.Equal(12m, "12".ConvertToDesiredType("Decimal"));
            Assert.Equal(new DateTime(1980, 1, 1), "never".ConvertToDesiredType("DateTime"));

            var job = new Job();
            // FillTemplate reads the object's properties by name, so Number is used here, not its
            // CODE key; the unknown ${NONE} is removed by default, and X comes from the extra
            // dictionary.
            Assert.Equal("B1 007 <2><1> x", job.FillTemplate("${ProjectBid} ${Number:{0:D3}} ${Tags:@@@<${Length}>@@@}${NONE} ${X}", new Dictionary<string, object> { { "X", "x" } }));
            // With false the unknown name stays as "NONE", and the unclosed "${X" is dropped.
            Assert.Equal("B1 NONE a ", job.FillTemplate("${ProjectBid} ${NONE} a ${X", false));
            Assert.Equal("B1-x-", job.FillTemplateSimple("${ProjectBid}-${X}-${NONE}", new Dictionary<string, object> { { "X", "x" } }, true));

            Assert.Equal(0, 5.GetDefaultValue());
            // The default for a string is expected to be "", not null.
            Assert.Equal("", "text".GetDefaultValue());
        }
    }
}
