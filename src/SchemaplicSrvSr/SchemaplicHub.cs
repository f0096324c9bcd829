/*
 * Hub that relays each message it receives to every connected client except the sender. Browser
 * and application messages go to separate client callbacks, and each message is logged first.
 */
using Microsoft.AspNet.SignalR;


namespace SchemaplicSrvSr
{
    public class SchemaplicHub : Hub
    {
        public void FromBrowser(string message)
        {
            Logger.LogInformation("FromBrowser: " + message);
            // The client method name is resolved dynamically at run time, so clients must register
            // a handler with this exact name.
            Clients.Others.receivedFromBrowser(message);
        }

        public void FromSchemaplic(string message)
        {
            Logger.LogInformation("FromSchemaplic: " + message);
            Clients.Others.receivedFromSchemaplic(message);
        }
    }
}
