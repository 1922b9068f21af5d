namespace BMS.Desktop.Core.Can;

/// <summary>The CAN connection as registered by the application.</summary>
public interface ICanService
{
}
