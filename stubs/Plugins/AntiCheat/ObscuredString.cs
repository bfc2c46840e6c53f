// Stand-in for Code Stage Anti-Cheat's ObscuredString: holds the plain string; nothing is encrypted.
namespace CodeStage.AntiCheat.ObscuredTypes
{
    public sealed class ObscuredString
    {
        readonly string value;

        ObscuredString(string value) { this.value = value; }

        public static void SetNewCryptoKey(string newKey) { }

        public static implicit operator ObscuredString(string value) { return value == null ? null : new ObscuredString(value); }
        public static implicit operator string(ObscuredString value) { return value == null ? null : value.value; }

        public override string ToString() { return value; }
        public override bool Equals(object obj) { return obj is ObscuredString && ((ObscuredString)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
    }
}
