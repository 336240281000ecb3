/*
 * Argument codes as hex strings sent after a command code: GET, NULL and GetStatus share "00", and
 * SET values prefix 01 to 01 or 00.
 */
namespace CYNEMEX
{
    public static class Arguments
    {
        public const string NULL = "00";
        public const string GET = "00";
        public const string GetStatus = "00";
        public const string SET_TrueON = "0101";
        public const string SET_FalseOFF = "0100";
        public const string SET_MODE_Mute = "0101";
        public const string SET_MODE_Bypass = "0100";
        public const string GetSeed = "11";
    }
}
