/*
 * Holds the ESG handshake parameter set and parses the gateway's handshake reply. Each parameter
 * wraps a numeric ID, a role and two flags, and assigning its Val marks it both Supported and Got.
 * Init_handshake_params creates the typed parameters and registers each under its ID in one
 * dictionary, which ParseHandshakeMessage uses to store incoming values by type. The parser checks
 * the protocol version, reads the message ID, then walks ID and value pairs. Along the way it
 * copies session, channel and reconnect keys into ReconnectClass and judges success from the
 * status code and status message.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using static Lorsalia.Utilities.Generic.NetworkUtilities;

namespace IxleTo
{
    abstract class HandshakeParamBase
    {
        /// <summary>
        /// Numeric identifier used as the dictionary key and in Missing; it cannot change after
        /// construction.
        /// </summary>
        protected readonly uint m_param_id;

        /// <summary>
        /// Both flags start false; they become true only through the Val setter or, for Supported,
        /// when a received message names this ID.
        /// </summary>
        public HandshakeParamBase(uint param_id, HandshakeParamRole role)
        {
            m_param_id = param_id; Role = role;
            Supported = false; Got = false;
        }
        public abstract string Serialize(HandshakeErrorCode code);
        public bool Supported { get; set; } //param was declared in the senders Supported Parameter List
        public bool Got { get; set; } //param expected and was found in the received handsahke message
        public HandshakeParamRole Role { get; private set; }

        public uint ID { get => m_param_id; }
    }


    abstract class HandshakeParam<T> : HandshakeParamBase
    {
        protected T m_val;


        public HandshakeParam(uint param_id, HandshakeParamRole role)          
            : base(param_id, role)
        {
        }
        /// <summary>
        /// Lets a parameter be used directly as its value, for example assigning m_remote_port to
        /// an int.
        /// </summary>
        public static implicit operator T(HandshakeParam<T> a)
        { return a.Val; }
        public T Val
        {
            get { return m_val; }
            // Any assignment, even of default(T) or an empty string, marks the parameter as both
            // declared and received.
            set { m_val = value; Supported = true; Got = true; }
        }

        /// <summary>
        /// Emits the value only for a parameter whose Role has the Server bit and that has been
        /// Got; every other parameter is passed to SerializeParam as an empty string.
        /// </summary>
        public override string Serialize(HandshakeErrorCode code)
        {
            string val = string.Empty;

            if ((Role & HandshakeParamRole.Server) == HandshakeParamRole.Server)
            {
                val = (Got) ? this.Val.ToString() : String.Empty;
            }
            return MsgParser.SerializeParam(val);
        }
        public override string ToString()
        {
            return Val.ToString();
        }
        /// <summary>
        /// Builds one entry of a comma-separated ID list and stars declared IDs: ID 5 gives "5,"
        /// while unsupported and "5*," once Supported is true.
        /// </summary>
        public string Missing
        {
            get
            {
                return ID.ToString() +
                    ((Supported == false) ? ",":"*,");
            }
        }
    }


    class HandshakePrimitiveParam<T> : HandshakeParam<T>
    {
        public HandshakePrimitiveParam(uint param_id, HandshakeParamRole role)
            : base(param_id, role)
        {
            // Starts at default(T): null for string, 0 for the numeric types and false for bool,
            // with both flags still false.
            m_val = default(T);            
        }
    }

    class HandshakeNonPrimitiveParam<T> : HandshakeParam<T> where T : new()
    {
        public HandshakeNonPrimitiveParam(uint param_id, HandshakeParamRole role)
            : base(param_id, role)
        {
            // The new() constraint lets the value start as a fresh instance rather than null.
            m_val = new T();
        }
    }

    public class Handshake
    {
        /// <summary>
        /// All parameters keyed by protocol ID; the typed fields below point at the same objects,
        /// so a value stored through the dictionary can be read back through the field.
        /// </summary>
        Dictionary<uint, HandshakeParamBase> m_handshake_params = new Dictionary<uint, HandshakeParamBase>();
        HandshakePrimitiveParam<string>     m_client_str_for_log;
        HandshakePrimitiveParam<string>     m_user_name;
        HandshakePrimitiveParam<string>     m_remote_host;
        HandshakePrimitiveParam<int>        m_remote_port;
        HandshakePrimitiveParam<string>     m_session_key;
        HandshakePrimitiveParam<string>     m_local_device_name;
        HandshakePrimitiveParam<string>     m_local_device_id;
        HandshakePrimitiveParam<string>     m_local_user_name;
        HandshakePrimitiveParam<uint>       m_handshake_status_code;
        HandshakePrimitiveParam<string>     m_handshake_status_msg;
        HandshakePrimitiveParam<string>     m_authentication_req;
        HandshakePrimitiveParam<string>     m_client_to_gw_protocol;
        HandshakePrimitiveParam<string>     m_gw_to_host_protocol;
        HandshakePrimitiveParam<uint>       m_process_id;
        HandshakePrimitiveParam<string>     m_channel_key;
        HandshakePrimitiveParam<string>     m_connection_broker_source;
        HandshakePrimitiveParam<string>     m_authentication_res;
        HandshakePrimitiveParam<bool>       m_using_authentication_server;
        HandshakePrimitiveParam<bool>       m_use_data_encapsulation;
        HandshakePrimitiveParam<uint>       m_data_encapsulation_type;
        HandshakePrimitiveParam<string>     m_gateway_version;
        HandshakePrimitiveParam<string>     m_session_reconnect_key;
        HandshakePrimitiveParam<string>     m_final_host;
        HandshakePrimitiveParam<int>        m_final_port;
  
        /// <summary>
        /// Message type read from the second field of the last parsed message.
        /// </summary>
        HandshakeMessageId m_current_message_id;




        /// <summary>
        /// The only protocol version ParseHandshakeMessage accepts; any other value in the first
        /// field aborts the parse.
        /// </summary>
        const uint  PROTOCOL_VERSION                    = 1;
        const uint  PROTOCOL_BYTES_LEN                  = 4;
        const uint TIMER_FREQ_SECONDS = 15;
        const int SYNCHRONOUS_OPERATION_TIMEOUT_MS=5000;

        const string PROTOCOL_PLAINTEXT = "PLAINTEXT";
        const string PROTOCOL_SSL       = "SSL";
        const string PROTOCOL_WS        = "WS";
        const string PROTOCOL_WSS       = "WSS";
        public const string WEBCONNECT_HOST = "<WEBCONNECT>";
        const string CONNECTION_BROKER_WEBCONNECT = "WEBCONNECT";
        const string CONNECTION_BROKER_VMWAREVIEW = "VMWAREVIEW";
        /// <summary>
        /// Version read from the last parsed message; it equals PROTOCOL_VERSION whenever the parse
        /// got past the version check.
        /// </summary>
        uint m_protocol_version;

        /// <summary>
        /// Creates every parameter with its ID and role, then registers it under the same ID. The
        /// two numbers must match, because the parser looks parameters up by the received ID.
        /// Dictionary.Add throws on a repeated key, so IDs must stay unique. This must run before
        /// ParseHandshakeMessage, or the dictionary is empty and every received ID is skipped.
        /// </summary>
        private void Init_handshake_params()
        {
            m_client_str_for_log = new HandshakePrimitiveParam<string>((uint)1 /*ESG_STR*/, HandshakeParamRole.Client);
            m_user_name = new HandshakePrimitiveParam<string>((uint)2/*ESG_USER_NAME*/, HandshakeParamRole.Client);
            m_remote_host = new HandshakePrimitiveParam<string>((uint)4/*ESG_HOST_DEST*/, HandshakeParamRole.Both);
            m_remote_port = new HandshakePrimitiveParam<int>((uint)5/*ESG_PORT_DEST*/, HandshakeParamRole.Client);
            m_session_key = new HandshakePrimitiveParam<string>((uint)6/*ESG_SESSION_KEY*/, HandshakeParamRole.Both);
            m_handshake_status_code = new HandshakePrimitiveParam<uint>((uint)7 /*ESG_STATUS_CODE*/, HandshakeParamRole.Server);
            m_handshake_status_msg = new HandshakePrimitiveParam<string>((uint)8 /*ESG_STATUS_MSG*/, HandshakeParamRole.Server);
            m_local_device_name = new HandshakePrimitiveParam<string>((uint)9 /*ESG_LOCAL_DEVICE_NAME*/, HandshakeParamRole.Client);
            m_local_device_id = new HandshakePrimitiveParam<string>((uint)10/*ESG_LOCAL_DEVICE_ID*/, HandshakeParamRole.Client);
            m_local_user_name = new HandshakePrimitiveParam<string>((uint)11/*ESG_LOCAL_USER_NAME*/, HandshakeParamRole.Client);
            m_authentication_req = new HandshakePrimitiveParam<string>((uint)3 /*ESG_AUTHENTICATION_REQ*/, HandshakeParamRole.Client);
            m_client_to_gw_protocol = new HandshakePrimitiveParam<string>((uint)12/*ESG_CLIENT_TO_GW_PROTOCOL*/, HandshakeParamRole.Client);
            m_gw_to_host_protocol = new HandshakePrimitiveParam<string>((uint)13/*ESG_GW_TO_HOST_PROTOCOL*/, HandshakeParamRole.Client);
            m_process_id = new HandshakePrimitiveParam<uint>((uint)14/* ESG_PID*/, HandshakeParamRole.Client);
            m_channel_key = new HandshakePrimitiveParam<string>((uint)15/*ESG_CHANNEL_KEY*/, HandshakeParamRole.Both);
            m_connection_broker_source = new HandshakePrimitiveParam<string>((uint)16/*ESG_CONNECTION_BROKER_SOURCE*/, HandshakeParamRole.Client);
            m_authentication_res = new HandshakePrimitiveParam<string>((uint)17/*ESG_AUTHENTICATION_RES*/, HandshakeParamRole.Server);
            m_using_authentication_server = new HandshakePrimitiveParam<bool>((uint)18/*ESG_USED_AUTHENTICATION_SERVER*/, HandshakeParamRole.Server);
            m_use_data_encapsulation = new HandshakePrimitiveParam<bool>((uint)19/*ESG_USE_DATA_ENCAPSULATION*/, HandshakeParamRole.Client);
            m_data_encapsulation_type = new HandshakePrimitiveParam<uint>((uint)21/*ESG_DATA_ENCAPSULATION_TYPE*/, HandshakeParamRole.Client);
            m_gateway_version = new HandshakePrimitiveParam<string>((uint)23/*ESG_GATEWAY_VERSION*/, HandshakeParamRole.Server);
            m_session_reconnect_key = new HandshakePrimitiveParam<string>((uint)24/*ESG_SESSION_RECONNECT_KEY*/, HandshakeParamRole.Both);
            m_final_host = new HandshakePrimitiveParam<string>((uint)25/*ESG_DESTINATION_SERVER*/, HandshakeParamRole.Client);
            m_final_port = new HandshakePrimitiveParam<int>((uint)26 /*ESG_DESTINATION_PORT*/,  HandshakeParamRole.Client);

            m_handshake_params.Add(1 /*ESG_STR*/, m_client_str_for_log);
            m_handshake_params.Add(2/*ESG_USER_NAME*/, m_user_name);
            m_handshake_params.Add(3 /*ESG_AUTHENTICATION_REQ*/, m_authentication_req);
            m_handshake_params.Add(4/*ESG_HOST_DEST*/ , m_remote_host);
            m_handshake_params.Add(5/*ESG_PORT_DEST*/, m_remote_port);
            m_handshake_params.Add(6/*ESG_SESSION_KEY*/, m_session_key);
            m_handshake_params.Add(9 /*ESG_LOCAL_DEVICE_NAME*/, m_local_device_name);
            m_handshake_params.Add(10/*ESG_LOCAL_DEVICE_ID*/, m_local_device_id);
            m_handshake_params.Add(11/*ESG_LOCAL_USER_NAME*/, m_local_user_name);
            m_handshake_params.Add(7 /*ESG_STATUS_CODE*/, m_handshake_status_code);
            m_handshake_params.Add(8 /*ESG_STATUS_MSG*/, m_handshake_status_msg);
            m_handshake_params.Add(12/*ESG_CLIENT_TO_GW_PROTOCOL*/, m_client_to_gw_protocol);
            m_handshake_params.Add(13/*ESG_GW_TO_HOST_PROTOCOL*/, m_gw_to_host_protocol);
            m_handshake_params.Add(14/* ESG_PID*/, m_process_id);
            m_handshake_params.Add(15/*ESG_CHANNEL_KEY*/, m_channel_key);
            m_handshake_params.Add(16/*ESG_CONNECTION_BROKER_SOURCE*/, m_connection_broker_source);
            m_handshake_params.Add(17/*ESG_AUTHENTICATION_RES*/, m_authentication_res);
            m_handshake_params.Add(18/*ESG_USED_AUTHENTICATION_SERVER*/, m_using_authentication_server);
            m_handshake_params.Add(19/*ESG_USE_DATA_ENCAPSULATION*/, m_use_data_encapsulation);
            m_handshake_params.Add(21/*ESG_DATA_ENCAPSULATION_TYPE*/, m_data_encapsulation_type);
            m_handshake_params.Add(23/*ESG_GATEWAY_VERSION*/, m_gateway_version);
            m_handshake_params.Add(24/*ESG_SESSION_RECONNECT_KEY*/, m_session_reconnect_key); ;
            m_handshake_params.Add(25/*ESG_DESTINATION_SERVER*/, m_final_host);
            m_handshake_params.Add(26 /*ESG_DESTINATION_PORT*/, m_final_port);
 
            // Setting these two Server-role values through Val also marks them Supported and Got,
            // so Serialize emits them from the start.
            m_authentication_res.Val = String.Empty;
            Version version = new Version(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            m_gateway_version.Val = version.ToString(2);

        }
        /// <summary>
        /// Returns true only when a status code equal to HandshakeErrorCode.Success was read before
        /// the message ended or failed. The buffer from index 0 for count bytes is decoded as
        /// UTF-8, and reading starts at character position offset of that text. MsgParser.ReadParam
        /// returns one field and advances read_position past it. Header parse failures become
        /// VisitorHandshakeFailureException, which, like any other exception, lands in the outer
        /// catch, shows a message box and returns the flag as it stands.
        /// </summary>
        public bool ParseHandshakeMessage(byte[] handshake_message, 
                                   int offset, 
                                   int count) 
        {
            string ESGErrorText = "";
            string message = Encoding.UTF8.GetString(handshake_message, 0, count);
            DebuggingEx.VerboseDebugMessage($"Handshake message received, length: {count}");
            bool HandshakeSuceeded = false;
            try
            {
                int read_position = offset;
                try
                {
                    m_protocol_version =
                    Convert.ToUInt32(MsgParser.ReadParam(message, ref read_position));
                }
                catch (Exception ex)
                {
                    throw new ESGConnection.VisitorHandshakeFailureException(
                              $"Failed parsing protocol version.\nReason: {ESGConnection.FullMessage(ex)}");
                }

                // A header that parses but names any version other than 1, such as 2, is rejected
                // before any parameter is read.
                if (m_protocol_version != PROTOCOL_VERSION)
                {
                    throw new ESGConnection.VisitorHandshakeFailureException(
                              $"Unsupported client protocol ID #{m_protocol_version}.");
                }
                try
                {
                    m_current_message_id = (HandshakeMessageId)(int)uint.Parse(MsgParser.ReadParam(message, ref read_position));
                }
                catch (Exception ex)
                {
                    throw new ESGConnection.VisitorHandshakeFailureException(
                              $"Failed parsing message ID.\nReason: {ESGConnection.FullMessage(ex)}");
                }

                // Kept outside the loop so that a parse failure can report the last ID that was
                // read successfully.
                uint param_id = 0;

                // The rest of the text is a sequence of ID and value fields, read in pairs until
                // read_position reaches the end of the decoded text.
                while (read_position < message.Length)
                {
                    DebuggingEx.VerboseDebugMessage($"message.Length: {message.Length} read_position: {read_position} count: {count}" );
                    try
                    {
                        param_id = uint.Parse(MsgParser.ReadParam(message, ref read_position));
                    }
                    catch (Exception ex)
                    {
                        throw new ESGConnection.VisitorHandshakeFailureException(
                                  $"Failed parsing param ID (last succsessfull parsed Param ID was {param_id}).\n" +
                                  $"Reason: {ESGConnection.FullMessage(ex)}");
                    }
                    string value;
                    try
                    {
                        value = MsgParser.ReadParam(message, ref read_position);
                    }
                    catch (Exception ex)
                    {
                        throw new ESGConnection.VisitorHandshakeFailureException(
                            $"Failed parsing value of param ID #{param_id}.\nReason: {ESGConnection.FullMessage(ex)}");
                    }

                    // A few IDs have side effects before the generic store below: the three keys
                    // go into ReconnectClass, and the status pair decides success.
                    switch (param_id)
                    {
                        case 6  /*ESG_SESSION_KEY*/:
                            ReconnectClass.SessionKey = value;
                            break;
                        case 7 /*ESG_STATUS_CODE*/:
                            int err_code;
                            // A non-numeric status code throws here and ends the parse through the
                            // outer catch.
                            err_code = Int32.Parse(value);
                            if (err_code == (int)HandshakeErrorCode.Success)
                            {
                                HandshakeSuceeded = true;
                                DebuggingEx.VerboseDebugMessage("ESG handshake succeeded ");
                            }
                            else
                            {
                                DebuggingEx.VerboseDebugMessage("ESG returned with error code: " + value);
                                // Nothing is thrown yet; the error text waits for the status
                                // message so that both can be shown together.
                                ESGErrorText = ESGErrorText + "\nRemote Server login error. ESG returned Error Code: " + value;
                            }

                            break;
                        case 8  /*ESG_STATUS_MSG*/ :
                            // Order matters: a status message arriving before any success code
                            // aborts the parse even if a success code would follow. With a
                            // non-success code X and then message M, the text holds a login-error
                            // line naming X and an error-message line naming M, and it becomes the
                            // exception shown in the message box.
                            if (HandshakeSuceeded == false)
                            {
                                DebuggingEx.VerboseDebugMessage("error Message: " + value);
                                ESGErrorText = ESGErrorText + "\nError Message: " + value;
                                throw new Exception(ESGErrorText);
                            }
                            break;
                        case 15 /*ESG_CHANNEL_KEY*/:
                            ReconnectClass.ChannelKey = value;
                            break;
                        case 24/*ESG_SESSION_RECONNECT_KEY*/:
                            ReconnectClass.Token = value;
                            break;
                    }

                    HandshakeParamBase param_tmp;

                    // Every registered ID is marked Supported even when its value is empty, but
                    // Val, and with it Got, is set only for a non-empty value parsed to the
                    // field's type. A value that does not parse, such as text for a uint field,
                    // throws into the outer catch. IDs not in the dictionary are skipped.
                    if (m_handshake_params.TryGetValue(param_id, out param_tmp))
                    {
                        param_tmp.Supported = true;
                        if (!String.IsNullOrEmpty(value))
                        {
                            if (param_tmp is HandshakePrimitiveParam<string>)
                            {
                                ((param_tmp as HandshakePrimitiveParam<string>)).Val = value;
                            }
                            else if (param_tmp is HandshakePrimitiveParam<uint>)
                            {
                                ((param_tmp as HandshakePrimitiveParam<uint>)).Val = uint.Parse(value);

                            }
                            else if (param_tmp is HandshakePrimitiveParam<int>)
                            {
                                ((param_tmp as HandshakePrimitiveParam<int>)).Val = int.Parse(value);
                            }
                            else if (param_tmp is HandshakePrimitiveParam<bool>)
                            {
                                ((param_tmp as HandshakePrimitiveParam<bool>)).Val = bool.Parse(value);
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure, including the deliberate throw on a status message, is logged and
                // shown in a modal message box that blocks this thread until it is dismissed. The
                // flag is then returned, and it can still be true if a success code was read
                // before the failure.
                DebuggingEx.VerboseDebugMessage("Cannot connect to Remote Host check that ip and port of RDP server are configured correctly" + ESGConnection.FullMessage(ex));
                MessageBox.Show("Cannot connect to Remote Host\nCheck that ip and port of RDP server are configured correctly\n" + ESGConnection.FullMessage(ex), "IxleTo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return HandshakeSuceeded;
            }
            return HandshakeSuceeded;

        }
    }
}
