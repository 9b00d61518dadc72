// Unity engine stand-in for BrasaVia: Localization locales (Locale, LocaleIdentifier). The game's locales are
// project data (Localization/Locales.json), loaded by LocalizationSettings.
using System;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code) { m_Code = code ?? ""; }
        public LocaleIdentifier(CultureInfo culture) { m_Code = culture?.Name ?? ""; }

        public string Code => m_Code ?? "";

        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(m_Code)) return null;
                try { return CultureInfo.GetCultureInfo(m_Code); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);

        public bool Equals(LocaleIdentifier other) => string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is LocaleIdentifier o && Equals(o);
        public override int GetHashCode() => Code.ToLowerInvariant().GetHashCode();
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);

        public override string ToString() => $"{CultureInfo?.EnglishName ?? "Custom"}({Code})";
    }

    /// <summary>A language the game offers.</summary>
    public class Locale : ScriptableObject
    {
        [SerializeField] private LocaleIdentifier m_Identifier;
        [SerializeField] private string m_LocaleName;

        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }

        /// <summary>The name shown to the player, e.g. "Deutsch".</summary>
        public string LocaleName
        {
            get => string.IsNullOrEmpty(m_LocaleName) ? name : m_LocaleName;
            set => m_LocaleName = value;
        }

        public int SortOrder { get; set; }

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = identifier;
            var culture = identifier.CultureInfo;
            locale.name = culture != null ? $"{culture.EnglishName} ({identifier.Code})" : identifier.Code;
            return locale;
        }

        public override string ToString() => LocaleName;
    }
}
