/*
 * Sends each message as one ASCII datagram to an endpoint that Open picks from the protocol
 * setting. Open builds the UdpClient and target endpoint, and Close disposes the client. Send only
 * goes ahead while a client exists and IsOpen is true.
 */
using NLog;
using CALLAREL.Parsing;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;



namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    /// <summary>
    /// UDP output with three modes, chosen by OutputRef.Protocol: direct to one address (broadcast
    /// on its port when none is set), broadcast, or multicast.
    /// </summary>
    public class UDPOutput : BaseOutput
    {
        private UdpClient _udpClient { get; set; }

        /// <summary>
        /// Destination for every datagram; set by Open and reused by each Send.
        /// </summary>
        private IPEndPoint _ip { get; set; }
        public IPCustomMessageOutput OutputRef { get; private set; }
        public UDPOutput(Guid cmID, IPCustomMessageOutput outputRef) : base(cmID)
        {
            OutputRef = outputRef;
        }

        public override void Open()
        {
            try
            {
                // Clears any client from an earlier Open so reopening does not leave a second one
                // bound.
                Close();

                switch (OutputRef.Protocol)
                {
                    case IPCustomMessageOutput.IPProtocol.UDP:
                        if (OutputRef.EnabledUdpIP) // use specified IP
                        {
                            // IPAddress.Parse throws on a malformed address, which the catch below
                            // logs before closing.
                            _ip = new IPEndPoint(IPAddress.Parse(OutputRef.IPDirect), OutputRef.Port);
                        }
                        else
                        {
                            _ip = new IPEndPoint(IPAddress.Broadcast, OutputRef.Port); // no specific IP: to any address on the port
                        }

                        // Bound to the local port equal to the destination port; broadcast is
                        // allowed only when no direct address is set.
                        _udpClient = new UdpClient(OutputRef.Port);
                        _udpClient.EnableBroadcast = !OutputRef.EnabledUdpIP;
                        break;


                    case IPCustomMessageOutput.IPProtocol.UDPBroadcast:
                        _ip = new IPEndPoint(IPAddress.Parse("255.255.255.255"), OutputRef.Port);
                        // Unbound client, so the system picks a local port.
                        _udpClient = new UdpClient();
                        _udpClient.EnableBroadcast = true;
                        break;


                    case IPCustomMessageOutput.IPProtocol.UDPMulticast:
                        _ip = new IPEndPoint(IPAddress.Parse(OutputRef.IPMulticast), OutputRef.Port);

                        _udpClient = new UdpClient();
                        // Joins the group on this client before sending to it.
                        _udpClient.JoinMulticastGroup(IPAddress.Parse(OutputRef.IPMulticast));
                        break;
                }
                // A protocol value matching no case leaves _udpClient null, so IsOpen is true yet
                // Send returns early.
                IsOpen = true;


            }
            catch (Exception exp)
            {
                _logger.Error(exp, "Error encountered trying to open UDP Port: {0}", OutputRef.Port);
                Close();
            }

        }


        public override void Close()
        {
            if (_udpClient != null)
            {
                try
                {
                    _udpClient.Close();

                    _udpClient.Dispose();
                }
                catch (Exception exp)
                {
                    _logger.Error(exp, "Error disposing of UDP port!");
                }
                finally
                {
                    _udpClient = null;
                    // IsOpen is reset only when a client existed; with no client, Close does
                    // nothing.
                    IsOpen = false;
                }
            }
        }

        public override void Send(string msg, bool? isDirty = null)
        {
            try
            {
                if (_udpClient == null || IsOpen == false)
                    return;

                byte[] byteData = Encoding.ASCII.GetBytes(msg);
                _udpClient.Send(byteData, byteData.Length, _ip);
                // Runs only after the datagram has been handed to the socket; a send error skips
                // it and is logged.
                base.Send(msg, isDirty);
            }
            catch (Exception exp)
            {
                _logger.Error(exp, "Error sending data over UDP port: {0}", OutputRef.Port);
            }

        }
    }
}
