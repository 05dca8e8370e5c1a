/*
 * Declares per-user settings as typed properties over the settings store. Each property passes its
 * own name to the base indexer and casts the result. Until another value is saved, the attribute's
 * default text is converted to the property's type. Every caller reaches the same instance through
 * Default, so a change made in one window is seen by the others.
 */
using System.Configuration;

namespace DradaZa.Sft
{
    /// <summary>
    /// The program's user settings, kept between runs in the user's settings file by Save().
    /// UpdateListUrl, when not empty, is the address Check for Updates reads instead of
    /// SftFirmwareUpdate.SFT_UPDATES.
    /// </summary>
    public sealed class SftSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns the base type, so the result is cast back, and from then on the
        /// indexer locks around each access.
        /// </summary>
        public static SftSettings Default { get; } = (SftSettings)Synchronized(new SftSettings());

        /// <summary>
        /// Each key string must match its property's name exactly, since the settings base finds a
        /// value by the name of the property carrying these attributes; an unknown name throws when
        /// it is read or written.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DeviceMacAddress
        {
            get { return (string)this["DeviceMacAddress"]; }
            set { this["DeviceMacAddress"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DeviceName
        {
            get { return (string)this["DeviceName"]; }
            set { this["DeviceName"] = value; }
        }

        /// <summary>
        /// The About window's support email uses this as its subject after "SFT: ", so an empty
        /// value gives a subject of just that prefix.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PreviousDeviceSerialNumber
        {
            get { return (string)this["PreviousDeviceSerialNumber"]; }
            set { this["PreviousDeviceSerialNumber"] = value; }
        }

        /// <summary>
        /// The default text "True" is converted to a bool, so g-force output starts on while peak
        /// width and kgf start off.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool OutputGForce
        {
            get { return (bool)this["OutputGForce"]; }
            set { this["OutputGForce"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutputPeakWidth
        {
            get { return (bool)this["OutputPeakWidth"]; }
            set { this["OutputPeakWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutputKgf
        {
            get { return (bool)this["OutputKgf"]; }
            set { this["OutputKgf"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public byte LinkOutputFormat
        {
            get { return (byte)this["LinkOutputFormat"]; }
            set { this["LinkOutputFormat"] = value; }
        }

        /// <summary>
        /// Defaults to 1; as a byte it can only hold 0 to 255.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public byte LinkGroupSize
        {
            get { return (byte)this["LinkGroupSize"]; }
            set { this["LinkGroupSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoConnect
        {
            get { return (bool)this["AutoConnect"]; }
            set { this["AutoConnect"] = value; }
        }

        /// <summary>
        /// Kept as text, and the default is stored exactly as written, with '+' between the keys.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Control+Shift+F")]
        public string FireGunHotKey
        {
            get { return (string)this["FireGunHotKey"]; }
            set { this["FireGunHotKey"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SpeakMeasurement
        {
            get { return (bool)this["SpeakMeasurement"]; }
            set { this["SpeakMeasurement"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SpeakErrorMessage
        {
            get { return (bool)this["SpeakErrorMessage"]; }
            set { this["SpeakErrorMessage"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DailyCheck
        {
            get { return (bool)this["DailyCheck"]; }
            set { this["DailyCheck"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactName
        {
            get { return (string)this["ContactName"]; }
            set { this["ContactName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactPhone
        {
            get { return (string)this["ContactPhone"]; }
            set { this["ContactPhone"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactAddress
        {
            get { return (string)this["ContactAddress"]; }
            set { this["ContactAddress"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactCity
        {
            get { return (string)this["ContactCity"]; }
            set { this["ContactCity"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactPostCode
        {
            get { return (string)this["ContactPostCode"]; }
            set { this["ContactPostCode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactCountry
        {
            get { return (string)this["ContactCountry"]; }
            set { this["ContactCountry"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ContactNotes
        {
            get { return (string)this["ContactNotes"]; }
            set { this["ContactNotes"] = value; }
        }

        /// <summary>
        /// Update.Start compares this only with the empty string, so a value made of spaces is
        /// taken as the address. Check then fails to build a Uri from it and returns the "Unable to
        /// check for updates" message.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UpdateListUrl
        {
            get { return (string)this["UpdateListUrl"]; }
            set { this["UpdateListUrl"] = value; }
        }
    }
}
