namespace ComponentPro.Licensing.Telnet
{
    /// <summary>
    /// The reason why a license check fails.
    /// </summary>
    public enum UltimateLicenseExceptionStatus
    {
        /// <summary>
        /// The key is invalid.
        /// </summary>
        InvalidKey,
        /// <summary>
        /// The license key has a valid format, but the product's date doesn't match
        /// the one in the license key.
        /// </summary>
        InvalidDate,
        /// <summary>
        /// The license has expired.
        /// </summary>
        LicenseExpired
    }
}
