/*
 * Maps a file name to a content-type string by its extension, using a fixed table whose keys and
 * values all come from StringTable.Get by number. The table is built once, when the class is first
 * used, and is only read after that. GetMimeType takes the extension, normalises it and looks it
 * up. When the table has no entry for the extension, it returns the fallback string
 * StringTable.Get(9438).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lookup;

namespace TalriTro
{
    /// <summary>
    /// Holds only static members, so callers never create an instance and every call shares the one
    /// lookup table below.
    /// </summary>
    public class MimeTypeInfo
    {
        /// <summary>
        /// Maps each extension key to its content-type value. Many values repeat:
        /// StringTable.Get(9438), for example, is the value for several keys and is also the
        /// fallback that GetMimeType returns for an unlisted extension. A caller therefore cannot
        /// tell a listed extension with that value from an unknown one. The collection initializer
        /// calls Add for each pair, so two entries with the same key throw ArgumentException when
        /// the type is first initialised, and every later use of the class then fails. The
        /// dictionary uses the default ordinal, case-sensitive comparer, so a key only matches if
        /// it has exactly the form GetMimeType produces after its own normalisation. A key with an
        /// upper-case letter would never be found. The field is read-only but the dictionary itself
        /// is not, so anything in this class that changed it would affect every caller.
        /// </summary>
        private static readonly IDictionary<string, string> _mappings = 
            new Dictionary<string, string>()
        {
            { StringTable.Get(9487), StringTable.Get(9492) },
            { StringTable.Get(9537), StringTable.Get(9544) },
            { StringTable.Get(9569), StringTable.Get(9544) },
            { StringTable.Get(9578), StringTable.Get(9544) },
            { StringTable.Get(9587), StringTable.Get(9594) },
            { StringTable.Get(9615), StringTable.Get(9624) },
            { StringTable.Get(9665), StringTable.Get(9670) },
            { StringTable.Get(9693), StringTable.Get(9700) },
            { StringTable.Get(9731), StringTable.Get(9742) },
            { StringTable.Get(9781), StringTable.Get(9438) },
            { StringTable.Get(9788), StringTable.Get(9795) },
            { StringTable.Get(9814), StringTable.Get(9821) },
            { StringTable.Get(9862), StringTable.Get(9869) },
            { StringTable.Get(9888), StringTable.Get(9438) },
            { StringTable.Get(9899), StringTable.Get(9908) },
            { StringTable.Get(9945), StringTable.Get(9952) },
            { StringTable.Get(10005), StringTable.Get(10012) },
            { StringTable.Get(10047), StringTable.Get(10054) },
            { StringTable.Get(10071), StringTable.Get(10078) },
            { StringTable.Get(10123), StringTable.Get(10130) },
            { StringTable.Get(10151), StringTable.Get(10078) },
            { StringTable.Get(10158), StringTable.Get(10165) },
            { StringTable.Get(10194), StringTable.Get(10165) },
            { StringTable.Get(10203), StringTable.Get(9438) },
            { StringTable.Get(10210), StringTable.Get(9438) },
            { StringTable.Get(10217), StringTable.Get(9438) },
            { StringTable.Get(10224), StringTable.Get(10231) },
            { StringTable.Get(10268), StringTable.Get(10277) },
            { StringTable.Get(10421), StringTable.Get(10430) },
            { StringTable.Get(10574), StringTable.Get(10583) },
            { StringTable.Get(10680), StringTable.Get(10689) },
            { StringTable.Get(10786), StringTable.Get(10793) },
            { StringTable.Get(10832), StringTable.Get(10130) },
            { StringTable.Get(10837), StringTable.Get(10844) },
            { StringTable.Get(10879), StringTable.Get(10078) },
            { StringTable.Get(10886), StringTable.Get(9492) },
            { StringTable.Get(10893), StringTable.Get(10900) },
            { StringTable.Get(10927), StringTable.Get(9438) },
            { StringTable.Get(10934), StringTable.Get(10939) },
            { StringTable.Get(10988), StringTable.Get(10995) },
            { StringTable.Get(11014), StringTable.Get(11023) },
            { StringTable.Get(11056), StringTable.Get(11067) },
            { StringTable.Get(11108), StringTable.Get(11117) },
            { StringTable.Get(11154), StringTable.Get(11161) },
            { StringTable.Get(11196), StringTable.Get(11203) },
            { StringTable.Get(11252), StringTable.Get(11259) },
            { StringTable.Get(11278), StringTable.Get(11259) },
            { StringTable.Get(11287), StringTable.Get(11294) },
            { StringTable.Get(11341), StringTable.Get(11348) },
            { StringTable.Get(11373), StringTable.Get(11380) },
            { StringTable.Get(11407), StringTable.Get(11414) },
            { StringTable.Get(11433), StringTable.Get(11380) },
            { StringTable.Get(11440), StringTable.Get(11449) },
            { StringTable.Get(11470), StringTable.Get(11449) },
            { StringTable.Get(11477), StringTable.Get(11486) },
            { StringTable.Get(11543), StringTable.Get(11550) },
            { StringTable.Get(11569), StringTable.Get(11576) },
            { StringTable.Get(11597), StringTable.Get(11576) },
            { StringTable.Get(11606), StringTable.Get(11576) },
            { StringTable.Get(11613), StringTable.Get(11618) },
            { StringTable.Get(11667), StringTable.Get(11674) },
            { StringTable.Get(11695), StringTable.Get(11706) },
            { StringTable.Get(11745), StringTable.Get(9438) },
            { StringTable.Get(11752), StringTable.Get(9438) },
            { StringTable.Get(11759), StringTable.Get(11766) },
            { StringTable.Get(11797), StringTable.Get(11804) },
            { StringTable.Get(11835), StringTable.Get(11804) },
            { StringTable.Get(11842), StringTable.Get(11804) },
            { StringTable.Get(11849), StringTable.Get(11856) },
            { StringTable.Get(11891), StringTable.Get(11898) },
            { StringTable.Get(11921), StringTable.Get(11928) },
            { StringTable.Get(11961), StringTable.Get(11968) },
            { StringTable.Get(12015), StringTable.Get(12028) },
            { StringTable.Get(12073), StringTable.Get(12078) },
            { StringTable.Get(12123), StringTable.Get(12132) },
            { StringTable.Get(12153), StringTable.Get(11674) },
            { StringTable.Get(12160), StringTable.Get(11674) },
            { StringTable.Get(12169), StringTable.Get(12176) },
            { StringTable.Get(12215), StringTable.Get(12222) },
            { StringTable.Get(12253), StringTable.Get(12264) },
            { StringTable.Get(12299), StringTable.Get(12306) },
            { StringTable.Get(12327), StringTable.Get(12334) },
            { StringTable.Get(12357), StringTable.Get(12364) },
            { StringTable.Get(12383), StringTable.Get(12390) },
            { StringTable.Get(12411), StringTable.Get(12390) },
            { StringTable.Get(12420), StringTable.Get(12390) },
            { StringTable.Get(12427), StringTable.Get(12306) },
            { StringTable.Get(12436), StringTable.Get(12441) },
            { StringTable.Get(12486), StringTable.Get(12132) },
            { StringTable.Get(12493), StringTable.Get(11856) },
            { StringTable.Get(12500), StringTable.Get(9821) },
            { StringTable.Get(12505), StringTable.Get(12512) },
            { StringTable.Get(12543), StringTable.Get(12550) },
            { StringTable.Get(12581), StringTable.Get(12588) },
            { StringTable.Get(12635), StringTable.Get(12642) },
            { StringTable.Get(12663), StringTable.Get(12670) },
            { StringTable.Get(12699), StringTable.Get(12706) },
            { StringTable.Get(12737), StringTable.Get(12744) },
            { StringTable.Get(12793), StringTable.Get(12800) },
            { StringTable.Get(12847), StringTable.Get(12642) },
            { StringTable.Get(12854), StringTable.Get(12642) },
            { StringTable.Get(12863), StringTable.Get(12870) },
            { StringTable.Get(12889), StringTable.Get(12896) },
            { StringTable.Get(12943), StringTable.Get(11928) },
            { StringTable.Get(12950), StringTable.Get(11928) },
            { StringTable.Get(12959), StringTable.Get(12966) },
            { StringTable.Get(13013), StringTable.Get(13020) },
            { StringTable.Get(13079), StringTable.Get(13088) },
            { StringTable.Get(13236), StringTable.Get(13245) },
            { StringTable.Get(13385), StringTable.Get(13394) },
            { StringTable.Get(13536), StringTable.Get(13545) },
            { StringTable.Get(13648), StringTable.Get(13657) },
            { StringTable.Get(13774), StringTable.Get(13783) },
            { StringTable.Get(13892), StringTable.Get(13901) },
            { StringTable.Get(14012), StringTable.Get(9492) },
            { StringTable.Get(14017), StringTable.Get(12222) },
            { StringTable.Get(14022), StringTable.Get(14029) },
            { StringTable.Get(14064), StringTable.Get(14029) },
            { StringTable.Get(14073), StringTable.Get(14078) },
            { StringTable.Get(14119), StringTable.Get(14078) },
            { StringTable.Get(14126), StringTable.Get(14133) },
            { StringTable.Get(14170), StringTable.Get(14177) },
            { StringTable.Get(14216), StringTable.Get(14223) },
            { StringTable.Get(14246), StringTable.Get(14251) },
            { StringTable.Get(14308), StringTable.Get(14317) },
            { StringTable.Get(14356), StringTable.Get(14363) },
            { StringTable.Get(14380), StringTable.Get(14387) },
            { StringTable.Get(14414), StringTable.Get(14421) },
            { StringTable.Get(14440), StringTable.Get(14421) },
            { StringTable.Get(14449), StringTable.Get(14454) },
            { StringTable.Get(14487), StringTable.Get(14496) },
            { StringTable.Get(14533), StringTable.Get(12132) },
            { StringTable.Get(14542), StringTable.Get(14549) },
            { StringTable.Get(14592), StringTable.Get(14599) },
            { StringTable.Get(14636), StringTable.Get(14599) },
            { StringTable.Get(14643), StringTable.Get(14599) },
            { StringTable.Get(14650), StringTable.Get(14599) },
            { StringTable.Get(14657), StringTable.Get(14664) },
            { StringTable.Get(14697), StringTable.Get(14664) },
            { StringTable.Get(14706), StringTable.Get(9670) },
            { StringTable.Get(14713), StringTable.Get(9438) },
            { StringTable.Get(14718), StringTable.Get(14725) },
            { StringTable.Get(14778), StringTable.Get(14785) },
            { StringTable.Get(14836), StringTable.Get(14851) },
            { StringTable.Get(14894), StringTable.Get(14907) },
            { StringTable.Get(14948), StringTable.Get(14955) },
            { StringTable.Get(14982), StringTable.Get(14989) },
            { StringTable.Get(15048), StringTable.Get(14317) },
            { StringTable.Get(15051), StringTable.Get(15058) },
            { StringTable.Get(15093), StringTable.Get(15100) },
            { StringTable.Get(15135), StringTable.Get(15142) },
            { StringTable.Get(15177), StringTable.Get(15186) },
            { StringTable.Get(15229), StringTable.Get(15186) },
            { StringTable.Get(15244), StringTable.Get(15251) },
            { StringTable.Get(15272), StringTable.Get(15251) },
            { StringTable.Get(15281), StringTable.Get(14317) },
            { StringTable.Get(15286), StringTable.Get(15293) },
            { StringTable.Get(15344), StringTable.Get(9594) },
            { StringTable.Get(15351), StringTable.Get(15362) },
            { StringTable.Get(15401), StringTable.Get(15408) },
            { StringTable.Get(15449), StringTable.Get(15458) },
            { StringTable.Get(15479), StringTable.Get(15488) },
            { StringTable.Get(15537), StringTable.Get(15544) },
            { StringTable.Get(15563), StringTable.Get(15572) },
            { StringTable.Get(15609), StringTable.Get(15620) },
            { StringTable.Get(15671), StringTable.Get(15678) },
            { StringTable.Get(15711), StringTable.Get(15720) },
            { StringTable.Get(15769), StringTable.Get(15778) },
            { StringTable.Get(15823), StringTable.Get(15834) },
            { StringTable.Get(15895), StringTable.Get(15458) },
            { StringTable.Get(15902), StringTable.Get(15909) },
            { StringTable.Get(15940), StringTable.Get(15947) },
            { StringTable.Get(15990), StringTable.Get(15947) },
            { StringTable.Get(16001), StringTable.Get(16008) },
            { StringTable.Get(16057), StringTable.Get(16064) },
            { StringTable.Get(16081), StringTable.Get(16088) },
            { StringTable.Get(16119), StringTable.Get(16126) },
            { StringTable.Get(16157), StringTable.Get(16166) },
            { StringTable.Get(16298), StringTable.Get(16307) },
            { StringTable.Get(16445), StringTable.Get(16454) },
            { StringTable.Get(16547), StringTable.Get(16556) },
            { StringTable.Get(16655), StringTable.Get(16664) },
            { StringTable.Get(16757), StringTable.Get(16766) },
            { StringTable.Get(16873), StringTable.Get(16882) },
            { StringTable.Get(16923), StringTable.Get(16930) },
            { StringTable.Get(16993), StringTable.Get(17000) },
            { StringTable.Get(17039), StringTable.Get(17046) },
            { StringTable.Get(17075), StringTable.Get(17082) },
            { StringTable.Get(17113), StringTable.Get(17120) },
            { StringTable.Get(17149), StringTable.Get(17120) },
            { StringTable.Get(17156), StringTable.Get(17163) },
            { StringTable.Get(17192), StringTable.Get(17199) },
            { StringTable.Get(17228), StringTable.Get(17235) },
            { StringTable.Get(17264), StringTable.Get(17271) },
            { StringTable.Get(17300), StringTable.Get(17305) },
            { StringTable.Get(17332), StringTable.Get(17339) },
            { StringTable.Get(17368), StringTable.Get(17375) },
            { StringTable.Get(17416), StringTable.Get(17423) }
        };


        /// <summary>
        /// Returns the table value for the extension of filename, or StringTable.Get(9438) when the
        /// extension has no entry. It reads nothing but the static table and writes nothing, so
        /// concurrent calls only ever read the shared dictionary. If filename is null,
        /// Path.GetExtension returns null and the Replace call below throws NullReferenceException,
        /// so callers must pass a non-null name.
        /// </summary>
        public static string GetMimeType(string filename)
        {
            // Path.GetExtension looks only at the part after the last directory separator and
            // returns its final extension, dot included. For "archive.tar.gz" that is ".gz", and
            // for a name with no extension it is an empty string, which still goes through the
            // lookup. Replace then removes every occurrence of the StringTable.Get(5476) string
            // from the extension, not just a leading one. ToLower uses the current culture's
            // casing rules, so the final key can depend on the culture the process runs under.
            // This lower-casing is the only case handling, because the dictionary compares keys
            // exactly.
            string extension = Path.GetExtension(filename).Replace(StringTable.Get(5476), string.Empty).ToLower();

            // Checks for the key before indexing, because the indexer would throw
            // KeyNotFoundException on a missing key, and the method is meant to fall back instead.
            // The check and the read are two separate hash lookups on the same key.
            if (_mappings.Keys.Contains(extension))
                return _mappings[extension];

            // Fallback for any extension not in the table, including the empty one from a name
            // without an extension. This is the same string some table entries map to, as noted on
            // the field above.
            return StringTable.Get(9438);
        }
    }
}
