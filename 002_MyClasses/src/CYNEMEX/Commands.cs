/*
 * Command codes held as two-digit hexadecimal strings, each one byte once parsed, as
 * SRT.HexStringToByte turns "6A" into 0x6A. The identity and status codes run 60 to 6A, variable
 * reads 70 to 73 and variable writes 74 to 79, while SeedKey, RebootSTM and ECU_List sit apart at
 * 27, 11 and 22.
 */
namespace CYNEMEX
{
    public static class Commands
    {
        public const string DeviceName = "60";
        public const string DeviceSoftVersion = "61";
        public const string Serial_Number = "62";
        public const string ECU_System_Data = "63";
        public const string ECU_F1A0 = "64";
        public const string ECU_F1A1 = "65";
        public const string ECU_F1A2 = "66";
        public const string ECU_F1A4 = "67";
        public const string Device_Status = "68";
        public const string DeviceState = "69";
        public const string Set_Dev_Stat = "6A";
        public const string CAN_Forward = "6B";
        public const string RAM_VAR_32 = "70";
        public const string NVM_VAR_32 = "71";
        public const string NVM_VAR_16 = "72";
        public const string NVM_VAR_8 = "73";
        /// <summary>
        /// Each NVM write code is its read code plus 6 (NVM_VAR_16 72 pairs with SET_NVM_VAR_16
        /// 78), but the RAM pair 70 and 74 is only 4 apart.
        /// </summary>
        public const string SET_RAM_VAR_32 = "74";
        public const string SET_RAM_VAR_16 = "75";
        public const string SET_RAM_VAR_8 = "76";
        public const string SET_NVM_VAR_32 = "77";
        public const string SET_NVM_VAR_16 = "78";
        public const string SET_NVM_VAR_8 = "79";
        public const string SeedKey = "27";
        public const string RebootSTM = "11";
        public const string ECU_List = "22";
    }
}
