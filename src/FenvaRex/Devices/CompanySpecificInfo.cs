/*
 * Builds, once, a fixed lookup from short uppercase codes to per-vendor contact details, two
 * numeric ids and default friendly names for four device models. The parameterless constructor
 * fills every string with a default and both ids with zero. Each table entry is then made with an
 * object initializer that overrides only what that entry needs, so any friendly name an entry
 * leaves unset keeps the generic model default. The table is built by a private static method when
 * the Companies field is initialized, and two of its instances are each stored under two keys.
 */
using System;
using System.Collections.Generic;
using FenvaRex.Firmware;

namespace FenvaRex.Devices
{
    /// <summary>
    /// Setters are private, so outside code can read but not reassign any property. The elements of
    /// the ExtendedEnterpriseId array can still be changed through the array itself.
    /// </summary>
    internal class CompanySpecificInfo
    {
        /// <summary>
        /// These defaults apply before any object initializer runs. ExtendedEnterpriseId is not set
        /// here, so an instance made without an initializer has a null array, while every table
        /// entry below sets one.
        /// </summary>
        public CompanySpecificInfo()
        {
            CompanyName = "";
            CompanyEmail = "";
            CompanyPhone = "";
            CompanyUrl = "";
            // Each friendly name defaults to a generic label for its model. For example, the "GM"
            // entry sets none of them, so its DefaultFriendlyEM40 stays "EM40 PDU".
            DefaultFriendlyEM40 = "EM40 PDU";
            DefaultFriendlyEM8 = "EM8 PDU";
            DefaultFriendlyDM48 = "DM48 PDU";
            DefaultFriendlyDM16 = "DM16 PDU";
            // Zero means no id was given; every entry in the table replaces both values.
            EnterpriseId = 0;
            FamilyId = 0;
        }

        // ReSharper disable UnusedAutoPropertyAccessor.Local
        public string CompanyName { get; private set; }
        public string CompanyEmail { get; private set; }
        public string CompanyPhone { get; private set; }
        public string CompanyUrl { get; private set; }
        public string DefaultFriendlyEM8 { get; private set; }
        public string DefaultFriendlyEM40 { get; private set; }
        public string DefaultFriendlyDM16 { get; private set; }
        public string DefaultFriendlyDM48 { get; private set; }
        /// <summary>
        /// UInt16 limits both ids to 0..65535, so a table literal above that range would not
        /// compile.
        /// </summary>
        public UInt16 EnterpriseId { get; private set; }
        public UInt16 FamilyId { get; private set; }
        /// <summary>
        /// In every entry, the first two elements repeat EnterpriseId and FamilyId. The "PVQ" entry
        /// appends three further values after them.
        /// </summary>
        public UInt16[] ExtendedEnterpriseId { get; private set; }
        // ReSharper restore UnusedAutoPropertyAccessor.Local

        public static readonly Dictionary<string, CompanySpecificInfo> Companies = GenerateEMCompanyInfo();

        /// <summary>
        /// Runs once, from the static Companies field initializer. Dictionary.Add throws on a
        /// repeated key, and because this runs during type initialization, any duplicate (including
        /// FirmwareList.DmOem equal to another literal key) surfaces as a
        /// TypeInitializationException. Keys use the default case-sensitive string comparison, so
        /// lookups must use the exact uppercase codes.
        /// </summary>
        private static Dictionary<string, CompanySpecificInfo> GenerateEMCompanyInfo()
        {
            var dict = new Dictionary<string, CompanySpecificInfo>();

            var zalbezo = new CompanySpecificInfo
                {
                    CompanyName = "Northwind Power",
                    CompanyEmail = "support@northwind-power.example",
                    CompanyPhone = "555-0100",
                    CompanyUrl = "http://www.northwind-power.example",
                    EnterpriseId = 21239,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 21239, 3 }
                };
            // The same instance is stored under two keys, so both keys return one shared
            // reference.
            dict.Add("GM", zalbezo);
            dict.Add(FirmwareList.DmOem, zalbezo);

            // Has the same name, URL and ids as the entry above, but empty email and phone.
            // Readers of "GT" get empty strings, not null.
            var geisttest = new CompanySpecificInfo
            {
                CompanyName = "Northwind Power",
                CompanyEmail = @"",
                CompanyPhone = @"",
                CompanyUrl = "http://www.northwind-power.example",
                EnterpriseId = 21239,
                FamilyId = 3,
                ExtendedEnterpriseId = new UInt16[] { 21239, 3 }
            };
            dict.Add("GT", geisttest);

            // Overrides all four friendly names with one shared label, whereas the entries above
            // keep the generic per-model defaults.
            var cpi = new CompanySpecificInfo
                {
                    CompanyName = "Alder Rack Co.",
                    CompanyEmail = "techsupport@alder-rack.example",
                    CompanyPhone = "555-0101",
                    CompanyUrl = "http://www.alder-rack.example",
                    DefaultFriendlyEM8 = "CPI IP PDU",
                    DefaultFriendlyEM40 = "CPI IP PDU",
                    DefaultFriendlyDM16 = "CPI IP PDU",
                    DefaultFriendlyDM48 = "CPI IP PDU",
                    EnterpriseId = 21360,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 21360, 3 }
                };
            dict.Add("CPI", cpi);

            // Its EnterpriseId and FamilyId pair (12345, 1) appears in no other entry.
            var demo = new CompanySpecificInfo
                {
                    CompanyName = "Demo Company",
                    CompanyEmail = "support@democompany.example",
                    CompanyPhone = "800-555-1212",
                    CompanyUrl = "www.democompany.example",
                    EnterpriseId = 12345,
                    FamilyId = 1,
                    ExtendedEnterpriseId = new UInt16[] { 12345, 1 }
                };
            dict.Add("DM", demo);

            // CompanyName is stored verbatim, including an HTML numeric character reference.
            // Nothing in this class decodes it.
            var dps = new CompanySpecificInfo
                {
                    CompanyName = "Birch &#38; Cable Group",
                    CompanyEmail = "support@birchcable.example",
                    CompanyPhone = "555-0102",
                    CompanyUrl = "http://www.birchcable.example",
                    EnterpriseId = 21239,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 21239, 3 }
                };
            dict.Add("DPS", dps);

            // Shares EnterpriseId 21239 and FamilyId 3 with several other entries, so those ids
            // alone do not pick out one entry; only the dictionary key does.
            var hm = new CompanySpecificInfo
                {
                    CompanyName = "Cedar Cabinets",
                    CompanyEmail = "dataservice@cedar-cabinets.example",
                    CompanyPhone = "555-0103",
                    CompanyUrl = "http://www.cedar-cabinets.example",
                    EnterpriseId = 21239,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 21239, 3 }
                };
            dict.Add("HM", hm);

            var it = new CompanySpecificInfo
                {
                    CompanyName = "Falcon Sentinels",
                    CompanyEmail = "support@falcon-sentinels.example",
                    CompanyPhone = "555-0104", 
                    CompanyUrl = "http://www.falcon-sentinels.example",
                    EnterpriseId = 17323,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 17323, 3 } 
                };
            dict.Add("IT", it);

            var od = new CompanySpecificInfo
                {
                    CompanyName = "Maple Rail Networks",
                    CompanyEmail = "support@maple-rail.example",
                    CompanyPhone = "555-0105",
                    CompanyUrl = "http://www.maple-rail.example",
                    DefaultFriendlyEM8 = "SiteX EP",
                    DefaultFriendlyEM40 = "SiteX EP",
                    DefaultFriendlyDM16 = "SiteX EP",
                    DefaultFriendlyDM48 = "SiteX EP",
                    EnterpriseId = 29414,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 29414, 3 }
                };
            dict.Add("OD", od);

            // As with another entry, the name holds an HTML character reference stored as typed.
            var pg = new CompanySpecificInfo
                {
                    CompanyName = "Lumen Rack&#174;",
                    CompanyEmail = "support@lumenrack.example",
                    CompanyPhone = "555-0106",
                    CompanyUrl = "http://www.lumenrack.example",
                    EnterpriseId = 21239,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 21239, 3 }
                };
            dict.Add("PG", pg);

            // CompanyPhone is free text; this one keeps two numbers joined by a slash in a single
            // string.
            var pm = new CompanySpecificInfo
                {
                    CompanyName = "Quartz Systems",
                    CompanyEmail = "tech@quartz-systems.example",
                    CompanyPhone = "555-0107/555-0108",
                    CompanyUrl = "http://www.quartz-systems.example",
                    DefaultFriendlyEM8 = "PM PDU",
                    DefaultFriendlyEM40 = "PM PDU",
                    DefaultFriendlyDM16 = "PM PDU",
                    DefaultFriendlyDM48 = "PM PDU",
                    EnterpriseId = 13742,
                    FamilyId = 3,
                    ExtendedEnterpriseId = new UInt16[] { 13742, 3 }
                };
            dict.Add("PM", pm);

            // This entry and those after it are added inline without a local, since each goes
            // under only one key. This one uses FamilyId 13 rather than 3.
            dict.Add("SRA", new CompanySpecificInfo
                {
                    CompanyName = "Southern Cabinet Supply",
                    CompanyEmail = "support@southern-cabinet.example",
                    CompanyPhone = "555-0109",
                    CompanyUrl = "www.southern-cabinet.example",
                    DefaultFriendlyEM8 = "Current Monitor",
                    DefaultFriendlyEM40 = "Current Monitor",
                    DefaultFriendlyDM16 = "Current Monitor",
                    DefaultFriendlyDM48 = "Current Monitor",
                    EnterpriseId = 32938,
                    FamilyId = 13,
                    ExtendedEnterpriseId = new UInt16[] { 32938, 13 }
                });

            // Each of the four models gets its own friendly name, and ExtendedEnterpriseId carries
            // five values rather than two.
            dict.Add("PVQ", new CompanySpecificInfo
            {
                CompanyName = "Willow Industries",
                CompanyEmail = "cs@willow-industries.example",
                CompanyPhone = "555-0110",
                CompanyUrl = "http://www.willow-industries.example",
                DefaultFriendlyEM8 = "PViQ Networked POU",
                DefaultFriendlyEM40 = "PViQ Networked POU POM",
                DefaultFriendlyDM16 = "PViQ POU",
                DefaultFriendlyDM48 = "PViQ POU",
                EnterpriseId = 19536,
                FamilyId = 9,
                ExtendedEnterpriseId = new UInt16[] { 19536, 9, 4, 2, 3 }
            });

            // The EM8/EM40 labels differ from the DM16/DM48 labels. CompanyEmail is the empty
            // string rather than an address.
            dict.Add("RM", new CompanySpecificInfo 
                {
                    CompanyName = "Spruce Electric",
                    CompanyEmail = "",
                    CompanyPhone = "555-0111",
                    CompanyUrl = "http://www.spruce-electric.example",
                    DefaultFriendlyEM8 = "RMON PDU",
                    DefaultFriendlyEM40 = "RMON PDU",
                    DefaultFriendlyDM16 = "RMON POU",
                    DefaultFriendlyDM48 = "RMON POU",
                    EnterpriseId = 26450,
                    FamilyId = 3, 
                    ExtendedEnterpriseId = new UInt16[] { 26450, 3 } 
                });

            // Kept in a local because it is added under two keys, "XM" and "BSO".
            var xm = new CompanySpecificInfo
            {
                CompanyName = "Oakline Networks",
                CompanyEmail = "ts@oakline.example",
                CompanyPhone = "555-0112",
                CompanyUrl = "http://www.oakline.example",
                DefaultFriendlyEM8 = "XM Series",
                DefaultFriendlyEM40 = "XM Series",
                DefaultFriendlyDM16 = "XM Series",
                DefaultFriendlyDM48 = "XM Series",
                EnterpriseId = 21239,
                FamilyId = 3, 
                ExtendedEnterpriseId = new UInt16[] { 21239, 3 } 
            };
            dict.Add("XM", xm);
            dict.Add("BSO", xm);

            dict.Add("ST", new CompanySpecificInfo
            {
                CompanyName = "Redwood Housings",
                CompanyEmail = "sales@redwood-housings.example",
                CompanyPhone = "555-0113",
                CompanyUrl = "http://www.redwood-housings.example",
                DefaultFriendlyEM8 = "ST Monitor PDU",
                DefaultFriendlyEM40 = "ST Monitor PDU",
                DefaultFriendlyDM16 = "ST Monitor PDU",
                DefaultFriendlyDM48 = "ST Monitor PDU",
                EnterpriseId = 39281,
                FamilyId = 3,
                ExtendedEnterpriseId = new UInt16[] { 39281, 3 }
            });

            dict.Add("SC", new CompanySpecificInfo
            {
                CompanyName = "Elm Cabling Group",
                CompanyEmail = "techsupport@elm-cabling.example",
                CompanyPhone = "555-0114",
                CompanyUrl = "http://www.elm-cabling.example",
                DefaultFriendlyEM8 = "7C PDU",
                DefaultFriendlyEM40 = "7C PDU",
                DefaultFriendlyDM16 = "7C PDU",
                DefaultFriendlyDM48 = "7C PDU",
                EnterpriseId = 32508,
                FamilyId = 3,
                ExtendedEnterpriseId = new UInt16[] { 32508, 3 }
            });

            // Handed to the Companies initializer. readonly there stops the field from being
            // reassigned, not the entries from being changed.
            return dict;
        }
    }
}
