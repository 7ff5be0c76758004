using System;
using System.Windows.Forms;

namespace AudioConverter
{
    /// <summary>
    /// Static and internal, so the constants are reachable only inside this assembly and the class
    /// is never instantiated.
    /// </summary>
    internal static class AppInfo
    {
        /// <summary>
        /// ShortName is the compact form of ProductName; keep the two in step when renaming.
        /// </summary>
        public const string ShortName = "AFC NXT";
        public const string ProductName = "AFC NXT - Audio Files Converter";
        public const string Version = "1.1.0";
        public const string Tagline = "Portable audio conversion, playback and batch processing";
        public const string Company = "WELRIVIA ICT Support";
        public const string CompanyLegalName = "WELRIVIA ICT Support – Computer and network services";
        public const string BrandName = "WELRIVIA I.C.T. – Advanced Solutions";
        public const string Manager = "Jordan Sample";
        public const string VatNumber = "000000000";
        public const string TaxOffice = "Sample Tax Office";
        public const string GemiNumber = "00000000000";
        public const string AthensAddress = "1 Sample Street, 000 00 Sampletown, Greece";
        public const string CorfuAddress = "2 Example Road, 000 00 Exampleville, Greece";
        public const string PhoneAthens = "+30 210 000 0000";
        public const string PhoneCorfu = "+30 26610 00000";
        public const string PhoneMobile = "+30 690 000 0000";
        public const string Email = "info@sample-ict.example";
        public const string Website = "https://sample-ict.example";
        public const string Copyright = "© 2026 WELRIVIA ICT Support. All rights reserved.";
        /// <summary>
        /// Notice text for the bundled FFmpeg engine and its license.
        /// </summary>
        public const string FfmpegNotice = "Bundled FFmpeg 9.1 media engine · GPLv3";
    }
}
