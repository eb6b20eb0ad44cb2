/*
 * Compile-time string and integer constants naming the product, its runtime editions and its
 * version. Most strings are built by concatenating shorter constants, which C# folds at compile
 * time, so changing a base name changes every derived string. A constant may refer to one declared
 * later in the class, as the banner strings do.
 */
namespace RennoLix
{
    ///     
    /// All Release  Files
    /// 
    public static class RTX64Version
    {
        public const string _COPYRIGHT = "Copyright © 2010-2025 RennoLix, Inc.";

        public const string _COMPANY_NAME = "RennoLix, Inc.";

        public const string _PRODUCT_NAME = "RTX64 4.5";

        /// <summary>
        /// This and the SDK and evaluation names above are literals, so they do not follow edits to
        /// _PRODUCT_NAME.
        /// </summary>
        public const string _PRODUCT_NAME_SDK = "RTX64 4.5 SDK";

        public const string _PRODUCT_NAME_EVALUATION = "RTX64 4.5 Evaluation";

        public const string _RTNAL_PRODUCT_NAME_FULL = _PRODUCT_NAME + " Network Abstraction Layer";

        /// Runtime requirements.
        public const string _NAME_SOLO = "Solo";

        public const string _NAME_ENTRY = "Entry";

        public const string _NAME_BASIC = "Basic";

        public const string _NAME_PROFESSIONAL = "Professional";

        public const string _NAME_PREMIUM = "Premium";

        public const string _NAME_ULTIMATE = "Ultimate";

        public const string _PRODUCT_NAME_FULL = _PRODUCT_NAME;

        // Product types, also used for runtime.
        public const int _NUM_RTX_PROC_SOLO = 1;
        /// <summary>
        /// Product types and processor counts are separate series. Product types run 1 to 6 in
        /// edition order, while the processor counts for the same editions are 1, 2, 3, 7, 15 and
        /// 63, so the two cannot stand in for each other.
        /// </summary>
        public const int _NUM_RTX_PROC_ENTRY = 2;
        public const int _NUM_RTX_PROC_BASIC = 3;
        public const int _NUM_RTX_PROC_PROFESSIONAL = 7;
        public const int _NUM_RTX_PROC_PREMIUM = 15;
        public const int _NUM_RTX_PROC_ULTIMATE = 63;
        public const int _PRODUCT_TYPE_SOLO = 1;
        public const int _PRODUCT_TYPE_ENTRY = 2;
        public const int _PRODUCT_TYPE_BASIC = 3;
        public const int _PRODUCT_TYPE_PROFESSIONAL = 4;
        public const int _PRODUCT_TYPE_PREMIUM = 5;
        public const int _PRODUCT_TYPE_ULTIMATE = 6;
        /// <summary>
        /// Prefixes "Runtime " to the edition name; for example, "Runtime " + _NAME_BASIC gives
        /// "Runtime Basic".
        /// </summary>
        public const string _RUNTIME_NAME_SOLO = "Runtime " + _NAME_SOLO;
        public const string _RUNTIME_NAME_ENTRY = "Runtime " + _NAME_ENTRY;
        public const string _RUNTIME_NAME_BASIC = "Runtime " + _NAME_BASIC;
        public const string _RUNTIME_NAME_PROFESSIONAL = "Runtime " + _NAME_PROFESSIONAL;
        public const string _RUNTIME_NAME_PREMIUM = "Runtime " + _NAME_PREMIUM;
        public const string _RUNTIME_NAME_ULTIMATE = "Runtime " + _NAME_ULTIMATE;
        /// <summary>
        /// Full names put " Runtime " between the product name and the edition, and the SDK set
        /// below uses " SDK with Runtime " instead.
        /// </summary>
        public const string _PRODUCT_NAME_SOLO = _PRODUCT_NAME + " Runtime " + _NAME_SOLO;
        public const string _PRODUCT_NAME_ENTRY = _PRODUCT_NAME + " Runtime " + _NAME_ENTRY;
        public const string _PRODUCT_NAME_BASIC = _PRODUCT_NAME + " Runtime " + _NAME_BASIC;
        public const string _PRODUCT_NAME_PROFESSIONAL = _PRODUCT_NAME + " Runtime " + _NAME_PROFESSIONAL;
        public const string _PRODUCT_NAME_PREMIUM = _PRODUCT_NAME + " Runtime " + _NAME_PREMIUM;
        public const string _PRODUCT_NAME_ULTIMATE = _PRODUCT_NAME + " Runtime " + _NAME_ULTIMATE;
        public const string _PRODUCT_NAME_SDK_SOLO = _PRODUCT_NAME + " SDK with Runtime " + _NAME_SOLO;
        public const string _PRODUCT_NAME_SDK_ENTRY = _PRODUCT_NAME + " SDK with Runtime " + _NAME_ENTRY;
        public const string _PRODUCT_NAME_SDK_BASIC = _PRODUCT_NAME + " SDK with Runtime " + _NAME_BASIC;
        public const string _PRODUCT_NAME_SDK_PROFESSIONAL = _PRODUCT_NAME + " SDK with Runtime " + _NAME_PROFESSIONAL;
        public const string _PRODUCT_NAME_SDK_PREMIUM = _PRODUCT_NAME + " SDK with Runtime " + _NAME_PREMIUM;
        public const string _PRODUCT_NAME_SDK_ULTIMATE = _PRODUCT_NAME + " SDK with Runtime " + _NAME_ULTIMATE;
        public const string RTXTCPIP_WSASTARTUP_DESCRIPTION = "RennoLix, Inc." + "TCP/IP Winsock2 Version 4.5.4.";

        /// <summary>
        /// Uses the short license company name, not _COMPANY_NAME, followed by a space and the
        /// product name.
        /// </summary>
        public const string _RTX64_BANNER = _COMPANY_NAME_LICENSE + " " + _PRODUCT_NAME + "";

        public const string _RUNTIME_PIECE = _COMPANY_NAME_LICENSE + " " + _PRODUCT_NAME + " Runtime";

        // Implements the major.build number for the software being developed. Change
        // as necessary.
        public const int RTX64_MAJOR = 4;
        public const int RTX64_MINOR = 5;
        public const int RTX64_FIXNO = 4;

        /// <summary>
        /// The version strings are literals, not built from RTX64_MAJOR, RTX64_MINOR and
        /// RTX64_FIXNO, so the ints and the strings must be edited together. _VERSION_AS_STR keeps
        /// a trailing dot that _GENERAL_VERSION_AS_STR drops.
        /// </summary>
        public const string _PRODUCT_VERSION_STR = "Version " + "4.5.4.";

        public const string _VERSION_AS_STR = "4.5.4.";

        public const string _GENERAL_VERSION_AS_STR = "4.5.4";

        public const string _COMPANY_NAME_LICENSE = "RennoLix";

        public const string _PRODUCT_NAME_LICENSE = "RTX64";

        public const int RTX64_BUILD = 7371;
        public const string RTX64_BUILD_STR = "7371";
        /// <summary>
        /// Joins major 4, minor 5, fix 4 and build 7371 into a four-part string, again written out
        /// by hand rather than derived from the constants.
        /// </summary>
        public const string Assembly_STR = "4.5.4.7371"; 
    }
}
