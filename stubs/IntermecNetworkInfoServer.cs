// Stand-in for the device-management server's e-mail interface (namespace IntermecNetworkInfoServer).
// Only the interface is declared: the real sender is reached through COM activation by ProgID,
// which does not exist on Linux, and Parser.SendEmail catches that failure itself.
namespace IntermecNetworkInfoServer
{
    public interface ISendEmailMessage
    {
        void SendEmailMessage(string subject, string message, int priority, string queueName, string coreName);
    }
}
