// Stand-in for Code Stage Anti-Cheat's ObscuredFloat: holds the plain value; nothing is encrypted.
namespace CodeStage.AntiCheat.ObscuredTypes
{
    public struct ObscuredFloat
    {
        readonly float value;

        ObscuredFloat(float value) { this.value = value; }

        public static void SetNewCryptoKey(int newKey) { }

        public static implicit operator ObscuredFloat(float value) { return new ObscuredFloat(value); }
        public static implicit operator float(ObscuredFloat value) { return value.value; }

        public override string ToString() { return value.ToString(); }
        public override bool Equals(object obj) { return obj is ObscuredFloat && ((ObscuredFloat)obj).value.Equals(value); }
        public override int GetHashCode() { return value.GetHashCode(); }
    }
}
