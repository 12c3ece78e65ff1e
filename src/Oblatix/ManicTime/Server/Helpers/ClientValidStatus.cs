namespace Oblatix.ManicTime.Server.Helpers;

public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked
}
