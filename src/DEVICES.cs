/*
 * Numbers the device kinds with explicit values from 0 to 25. Zero is MLDEVICEUNKNOWN, so a
 * default or uninitialised DEVICES value reads as unknown.
 */
namespace IPChanger
{
    public enum DEVICES
    {
        MLDEVICEUNKNOWN = 0,
        MLBERT = 1,
        ML4054 = 2,
        MLDSO = 3,
        SFP = 4,
        TDA = 5,
        AT4039E = 6,
        ML4003BX = 7,
        TDR = 8,
        OPTICAL_SWITCH = 9,
        CFP_CFP2 = 10,
        CFP4 = 11,
        CFP8 = 12,
        QSFP = 13,
        SFPDD = 14,
        UQSFP = 15,
        QSFPDD = 16,
        ML4062 = 17,
        OSFP = 18,
        ODVT = 19,
        ANALYSER_QSFP = 20,
        ANALYSER_SFP = 21,
        HE_QDD = 22,
        HE_QSFP = 23,
        HE_SFP = 24,
        ANALYSER_QDD = 25,
    }
}
