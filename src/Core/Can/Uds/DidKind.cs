namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// Wire encoding of a DID value; UdsDidParser decodes each kind.
/// </summary>
public enum DidKind
{
    U8,
    U8_PCT_HALF,
    U8_TEMP_OFF40,
    U8_ENUM_HVIL,
    U8_ENUM_CONTACTOR,
    U8_ENUM_RELAY,
    U8_ENUM_MODE,
    U16,
    U16_VOLT_0_1,
    I16_CURR_0_1,
    U16_MV,
    U16_KOHM,
    U16_AH_0_01,
    U32_BITFIELD,
    U64_BITFIELD,
    VAR_ARRAY_U16_MV,
    VAR_ARRAY_U8_TEMP_OFF40,
    VAR_BALANCING_STATUS_ALL,
    VARIABLE_DEBUG_INFO
}
