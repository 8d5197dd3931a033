/*
 * Holds the color-profile choice; a File option whose path is blank or missing reads back as None,
 * and AddProfile and IsSet build on that effective value.
 */
namespace WinPrinterOutput
{
    using System.IO;

    public class ProfileSettings
    {
        public string? IccProfileUri;
        private bool _addProfile;
        private ProfileOption _useIccProfile;

        /// <summary>
        /// The path is checked on disk each time the getter runs.
        /// </summary>
        public ProfileOption UseIccProfile
        {
            get
            {
                if(_useIccProfile == ProfileOption.File)
                {
                    if (string.IsNullOrWhiteSpace(IccProfileUri)) return ProfileOption.None;
                    if (!File.Exists(IccProfileUri)) return ProfileOption.None;
                }
                return _useIccProfile;
            }
            set => _useIccProfile = value;
        }

        public bool AddProfile
        {
            get
            {
                // The effective option None always reads as true, whatever was stored.
                if (UseIccProfile == ProfileOption.None) return true;
                return _addProfile;
            }
            set
            {
                _addProfile = value;
            }
        }

        public bool IsSet
        {
            get
            {
                // True for any effective option other than None.
                if(UseIccProfile == ProfileOption.None) return false;
                if(UseIccProfile == ProfileOption.File && IccProfileUri is null) return false;
                return true;
            }
        }

    }
}
