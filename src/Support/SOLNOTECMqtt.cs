/*
 * An MQTT 3.1.1 client with no transport of its own. LinkTransport hands it the functions that
 * write bytes and close the connection; the owner feeds it transportOpened, transportReceived and
 * transportClosed. When the transport opens it sends CONNECT (clean session, user name and
 * password only when set); a CONNACK that accepts raises onReady and starts a PINGREQ every
 * keepAlive seconds, one that refuses raises onRefused with a short reason. Received bytes are
 * gathered in a buffer and cut into whole packets, since a read may hold part of a packet or
 * several. Each PUBLISH raises onMessage with its topic and UTF-8 text (QoS 1 is answered with
 * PUBACK). Subscribe sends SUBSCRIBE; Close sends DISCONNECT and closes the transport.
 */
#region using

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

#endregion

namespace SOLNOTEC.Support
{
    // SOLNOTECMqtt - an MQTT 3.1.1 client speaking through a transport it is given
    public class SOLNOTECMqtt : IDisposable
    {
        #region Properties

        // clientId, username, password - sent in CONNECT; read at each transportOpened
        public string clientId = string.Empty;
        public string username = string.Empty;
        public string password = string.Empty;

        // keepAlive - seconds between PINGREQs, also told to the broker
        public int keepAlive = 60;

        // onConsole - progress messages
        public Action<string> onConsole;

        // onException - a failure while handling received bytes
        public Action<string, Exception> onException;

        // onReady - the broker accepted the connection
        public Action onReady;

        // onMessage - a message arrived: topic, text
        public Action<string, string> onMessage;

        // onRefused - the broker refused the connection: badprotocol, badclientid, unavailable,
        //   badusername, badpassword, notauthorized or refused
        public Action<string> onRefused;

        // onClosed - the transport closed, with the reason its owner gave
        public Action<string> onClosed;

        // isReady - connected and accepted
        public bool isReady { get; private set; }

        private Func<byte[], bool> _send;
        private Action _disconnect;

        /// <summary>
        /// Bytes received and not yet cut into packets; used only by the transport's reader.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();
        private Timer _ping;
        private int _packetId;

        #endregion
        #region Transport

        // LinkTransport - how to write bytes and how to close the connection
        public void LinkTransport(Func<byte[], bool> send, Action disconnect)
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- LinkTransport" );

            _send = send;
            _disconnect = disconnect;
        }

        // transportOpened - the connection is open: log in
        public void transportOpened()
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- transportOpened: " + clientId );

            _buffer.Clear();
            bool hasUser = !string.IsNullOrEmpty( username );
            bool hasPassword = !string.IsNullOrEmpty( password );
            List<byte> body = new List<byte>();
            putString( body, "MQTT" );
            body.Add( 4 );
            body.Add( (byte)(0x02 | (hasUser ? 0x80 : 0) | (hasPassword ? 0x40 : 0)) );
            putShort( body, keepAlive );
            putString( body, clientId );
            if (hasUser) { putString( body, username ); }
            if (hasPassword) { putString( body, password ); }
            _send( packet( 0x10, body ) );
        }

        // transportReceived - bytes from the connection
        public void transportReceived(byte[] data)
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- transportReceived: " + data.Length );

            try
            {
                _buffer.AddRange( data );
                while (true)
                {
                    // Remaining length: up to four bytes, seven bits each, low bits first.
                    int length = 0, shift = 0, at = 1;
                    while (true)
                    {
                        if (at >= _buffer.Count) { return; }
                        byte digit = _buffer[at++];
                        length |= (digit & 0x7F) << shift;
                        shift += 7;
                        if ((digit & 0x80) == 0) { break; }
                    }
                    if (_buffer.Count < at + length) { return; }
                    byte header = _buffer[0];
                    byte[] body = _buffer.GetRange( at, length ).ToArray();
                    _buffer.RemoveRange( 0, at + length );
                    handle( header, body );
                }
            }
            catch (Exception e)
            {
                onException?.Invoke( "[SOLNOTECMqtt] -- transportReceived", e );
            }
        }

        // transportClosed - the connection is gone
        public void transportClosed(string reason)
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- transportClosed: " + reason );

            isReady = false;
            stopPing();
            onClosed?.Invoke( reason );
        }

        #endregion
        #region Methods

        // Subscribe - ask for messages on a topic
        public void Subscribe(string topic, int qos)
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- Subscribe: " + topic );

            List<byte> body = new List<byte>();
            putShort( body, nextId() );
            putString( body, topic );
            body.Add( (byte)qos );
            _send( packet( 0x82, body ) );
        }

        // Close - say goodbye to the broker and close the connection
        public void Close()
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- Close" );

            isReady = false;
            stopPing();
            _send( new byte[] { 0xE0, 0x00 } );
            _disconnect();
        }

        // Dispose - stop the pings
        public void Dispose()
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- Dispose" );

            isReady = false;
            stopPing();
        }

        // handle - act on one whole packet
        private void handle(byte header, byte[] body)
        {
            switch (header >> 4)
            {
                case 2:
                    connack( body[1] );
                    break;
                case 3:
                    publish( header, body );
                    break;
                case 9:
                    onConsole?.Invoke( "[SOLNOTECMqtt] -- subscribed: " + body[2] );
                    break;
            }
        }

        // publish - a message from the broker; QoS 1 is acknowledged
        private void publish(byte header, byte[] body)
        {
            int qos = (header >> 1) & 3;
            int topicLength = (body[0] << 8) | body[1];
            string topic = Encoding.UTF8.GetString( body, 2, topicLength );
            int at = 2 + topicLength;
            if (qos > 0)
            {
                if (qos == 1) { _send( new byte[] { 0x40, 0x02, body[at], body[at + 1] } ); }
                at += 2;
            }
            string text = Encoding.UTF8.GetString( body, at, body.Length - at );
            onConsole?.Invoke( "[SOLNOTECMqtt] -- publish: " + topic );
            onMessage?.Invoke( topic, text );
        }

        // connack - the broker's answer to CONNECT
        private void connack(byte code)
        {
            onConsole?.Invoke( "[SOLNOTECMqtt] -- connack: " + code );

            if (code != 0)
            {
                string reason;
                switch (code)
                {
                    case 1: reason = "badprotocol"; break;
                    case 2: reason = "badclientid"; break;
                    case 3: reason = "unavailable"; break;
                    case 4: reason = (string.IsNullOrEmpty( password ) ? "badusername" : "badpassword"); break;
                    case 5: reason = "notauthorized"; break;
                    default: reason = "refused"; break;
                }
                onRefused?.Invoke( reason );
                return;
            }
            isReady = true;
            stopPing();
            _ping = new Timer( _ => { if (isReady) { _send( new byte[] { 0xC0, 0x00 } ); } }, null, keepAlive * 1000, keepAlive * 1000 );
            onReady?.Invoke();
        }

        // stopPing - no more PINGREQs
        private void stopPing()
        {
            _ping?.Dispose();
            _ping = null;
        }

        // nextId - a packet identifier, 1 to 65535
        private int nextId()
        {
            return Interlocked.Increment( ref _packetId ) % 65535 + 1;
        }

        // putShort - two bytes, high first
        private static void putShort(List<byte> to, int value)
        {
            to.Add( (byte)(value >> 8) );
            to.Add( (byte)value );
        }

        // putString - a UTF-8 string with its two-byte length
        private static void putString(List<byte> to, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes( text );
            putShort( to, bytes.Length );
            to.AddRange( bytes );
        }

        // packet - the fixed header, the remaining length and the body
        private static byte[] packet(byte header, List<byte> body)
        {
            List<byte> all = new List<byte> { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length & 0x7F);
                length >>= 7;
                all.Add( (byte)(length > 0 ? digit | 0x80 : digit) );
            }
            while (length > 0);
            all.AddRange( body );
            return all.ToArray();
        }

        #endregion
    }
}
