namespace RoboCylinderManager.Enums
{
    public enum FunctionCode
    {
        READREG = 0x00,
        WRITECOIL = 0x01,
        WRITEREG = 0x02,
        MULTIWRITE = 0x03
    }

    /// <summary>
    /// Members are used as keys into register lookups, so reordering changes which register each
    /// name refers to.
    /// </summary>
    public enum RegisterAddress
    {
        DRG1, //Register 1
        DRG2, //Register 2
        POSR, //Target position Register
        SFTY, //Safety
        SON,  //Servo On
        ALRS, //Alarm Reset
        BKRL, //Brake Release
        STP, //Pause
        HOME, //Return Home
        CSTR, //CStart
        JISL, //Invert Sensor Logic
        MOD, //Mode
        TEAC, //Teaching
        JOGP, //Jog(+)
        JOGM, //Jog(-)
        STOP, //Edge aka STOP
        PNOW, //Current Position
        ALMC, //Current Alarm code
        DIPM, //Input port monitor
        DOPM, //Output port monitor
        DSS1, //Device Status 1
        DSS2, //Device Status 2
        DSSE, //Device Status E
        STAT, //Movement Status
        VNOW, //Current Speed
        CNOW, //Current Command Current
        DEVI,//Current deviation
        STIM,//Operation status
        SIPM,//Startup status
        ZONS,//Zone status
        POSS,//Positioning status 
        PCMD,//Current command position
        INP,//Positioning deviation
        VCMD,//Current command speed
        ACMD,//Command Acceleration
        PPOW, //Positioning Power Saving Current Limit  
        CTLF, //Control flag
    }

    /// <summary>
    /// SET is 0 and UNSET is 1, the reverse of the usual bit meaning.
    /// </summary>
    public enum Register
    {
        SET = 0,
        UNSET = 1
    }
}
