namespace PSCommon
{
    /// <summary>
    /// The twelve value types a tag can hold. SiemensByte and the Batch driver spell them in
    /// capitals; the other drivers use the aliases below, which are the same values, so a tag is
    /// read whichever spelling its configuration uses.
    /// </summary>
    public enum DataType
    {
        BOOL,
        BYTE,
        SBYTE,
        INT16,
        UINT16,
        DINT32,
        UDINT32,
        INT64,
        UINT64,
        FLOAT32,
        FLOAT64,
        STRING,

        Boolean = BOOL,
        Bool = BOOL,
        UByte = BYTE,
        Byte = BYTE,
        SByte = SBYTE,
        Int16 = INT16,
        Short = INT16,
        UInt16 = UINT16,
        UShort = UINT16,
        Int32 = DINT32,
        Int = DINT32,
        UInt32 = UDINT32,
        UInt = UDINT32,
        Int64 = INT64,
        Long = INT64,
        UInt64 = UINT64,
        ULong = UINT64,
        Float = FLOAT32,
        Double = FLOAT64,
        String = STRING,
    }
}
