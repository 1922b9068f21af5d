namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// 디바이스의 DID 테이블 한 항목.
///
/// Kind = Status 또는 Config.
/// Length == 0은 "가변길이"를 뜻한다.
/// </summary>
public class DidDefinition
{
    /// <summary>DID 주소 (16비트, Record Data Identifier).</summary>
    public ushort Did { get; set; }

    /// <summary>표시 이름. 예: "PACK_VOLTAGE".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>논리 길이(바이트). 0이면 가변길이.</summary>
    public byte Length { get; set; }

    /// <summary>Status / Config 구분.</summary>
    public DidKind Kind { get; set; }

    /// <summary>가변길이(=Length 0) 여부.</summary>
    public bool IsVariableLength => Length == 0;
}
