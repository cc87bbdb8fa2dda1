// Stand-in for the host program's plug-in contract: the host hands each notification to the plug-in.
namespace Millennium.PDS.Contract
{
    public interface IPdsNotification
    {
        string Notification(string evento, string datiXml, string custom);
    }
}
