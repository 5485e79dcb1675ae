using Fenbetix.Abstractions.Link;

namespace Fenbetix.ViewModels;
public sealed partial class SerialPortChoice : ObservableObject
{
    public SerialPortChoice(string name)
    {
        Name = name;
        _description = string.Empty;
    }

    public string Name { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDescription))] private string _description;
    /// <summary>
    /// Description starts empty, so this is false until one is set; the attribute above raises this
    /// property's change notice together with Description's.
    /// </summary>
    public bool HasDescription => Description.Length > 0;
    [ObservableProperty] private SerialPortRole _role;

    /// <summary>
    /// 이 포트가 속한 장치의 일련번호.
    /// </summary>
    public string? DeviceSerial { get; set; }

    /// <summary>
    /// 고정된 전송속도. 값이 있으면 이 포트에는 이 전송속도만 쓴다.
    /// </summary>
    public int? FixedBaudRate { get; set; }

    /// <summary>
    /// MAVLink 프로토콜만 쓰는 장치인지.
    /// </summary>
    public bool MavlinkOnly { get; set; }

    /// <summary>
    /// Only Name is returned, so description and role never change the port's text.
    /// </summary>
    public override string ToString() => Name;
}
