/*
 * Wraps a TXmlConnector with typed methods that build XML commands, pass them to
 * Connector.SendCommand as separate string pieces, and turn the returned text into
 * TXmlConnectorException. The setup calls (Initialize, UnInitialize, SetLogLevel) treat a null
 * result as success and any other text as an error. The command calls need a result that begins
 * with a success="true" result element. The order commands also pull the transactionid attribute
 * out of the result and return it, and CancelOrder takes that id back. ConnectorCore calls
 * UnInitialize, then Initialize, then SendConnect on each connection attempt.
 */
using System;
using System.Security;
using System.Text;
using System.Globalization;

namespace TXml
{
    // входящее подключение и команды управления
    internal sealed class TXmlCommander : IDisposable
    {
        /// <summary>
        /// Exposed so callers can attach to the connector directly, as ConnectorCore does with its
        /// messenger.
        /// </summary>
        public readonly TXmlConnector Connector;

        public TXmlCommander(string dllPath) =>
            Connector = new TXmlConnector(dllPath);

        /// <summary>
        /// Only the connector is disposed here. ConnectorCore calls UnInitialize before this.
        /// </summary>
        public void Dispose() => Connector.Dispose();

        // бросает TXmlConnectorException при обнаружении ошибки
        private static void TryThrowException(string result, string node)
        {
            // Takes the text between the first opening tag and the last closing tag of the node.
            // For "<error>Bad login</error>" with node "error", the message is "Bad login". If
            // either tag is missing, it returns without throwing, so the caller can try another
            // node or fall back.
            string msgBegin = "<" + node + ">";
            int begin = result.IndexOf(msgBegin);
            if (begin == -1) return;
            string msgEnd = "</" + node + ">";
            int end = result.LastIndexOf(msgEnd);
            if (end == -1) return;
            begin = begin + msgBegin.Length;
            throw new TXmlConnectorException(result.Substring(begin, end - begin));
        }

        // бросает TXmlConnectorException при обнаружении ошибки
        private static void CheckCommonResult(string result)
        {
            // A null result is the success signal. Any non-null text is an error, reported as the
            // inner text of an error element if there is one, and otherwise as the whole text.
            if (result == null) return;
            TryThrowException(result, "error");
            throw new TXmlConnectorException(result);
        }

        // бросает TXmlConnectorException при обнаружении ошибки
        private static void CheckCommandResult(string result)
        {
            // Unlike CheckCommonResult, here an empty or whitespace result counts as a failure.
            if (string.IsNullOrWhiteSpace(result))
                throw new TXmlConnectorException("Empty command result");
            // This is only a prefix check: any text after the success attribute is not examined. A
            // failure is reported with the message text first, then the error text, and finally
            // the whole result.
            if (!result.StartsWith("<result success=\"true\""))
            {
                TryThrowException(result, "message");
                TryThrowException(result, "error");
                throw new TXmlConnectorException(result);
            }
        }

        public void Initialize(string logPath, int logLevel)
        {
            // Guarded by IsInitialized, so a repeated call does nothing.
            if (!Connector.IsInitialized)
                CheckCommonResult(Connector.Initialize(logPath, logLevel));
        }

        public void UnInitialize()
        {
            // Also skipped when the connector is not initialized, so OnStateCheck can call it
            // before every reconnect attempt.
            if (Connector.IsInitialized)
                CheckCommonResult(Connector.UnInitialize());
        }

        public void SetLogLevel(int logLevel) =>
            CheckCommonResult(Connector.SetLogLevel(logLevel));

        public void SendConnect(string login, string password,
                                string server, string port, string rqDelay,
                                string proxyType, string proxyAddr, string proxyPort,
                                string proxyLogin, string proxyPassword,
                                int sessionTimeout, int requestTimeout)
        {
            // The proxy element is sent only when a proxy type is given. With an empty type, the
            // other proxy arguments are ignored.
            string proxyText;
            if (!string.IsNullOrEmpty(proxyType))
            {
                var builder = new StringBuilder(128);
                builder.Append("<proxy type=\"");
                builder.Append(proxyType);
                builder.Append("\" addr=\"");
                builder.Append(proxyAddr);
                builder.Append("\" port=\"");
                builder.Append(proxyPort);
                // Proxy credentials are added only when a proxy login is set. They are escaped
                // because they sit inside attribute quotes, so a password a"b is written as
                // a&quot;b.
                if (!string.IsNullOrEmpty(proxyLogin))
                {
                    builder.Append("\" login=\"");
                    builder.Append(SecurityElement.Escape(proxyLogin));
                    builder.Append("\" password=\"");
                    builder.Append(SecurityElement.Escape(proxyPassword));
                }
                builder.Append("\"/>");
                proxyText = builder.ToString();
            }
            else proxyText = string.Empty;
            // Millisecond timestamps are always requested. Login and password are XML-escaped;
            // host, port and rqdelay are inserted as given. The two timeouts are written with
            // int.ToString.
            CheckCommandResult(Connector.SendCommand(
                "<command id=\"connect\">",
                "<login>", SecurityElement.Escape(login), "</login>",
                "<password>", SecurityElement.Escape(password), "</password>",
                "<host>", server, "</host>",
                "<port>", port, "</port>",
                "<milliseconds>true</milliseconds>",
                proxyText,
                "<rqdelay>", rqDelay, "</rqdelay>",
                "<session_timeout>", sessionTimeout.ToString(),
                    "</session_timeout>",
                "<request_timeout>", requestTimeout.ToString(),
                    "</request_timeout>",
                "</command>"));
        }

        public void SendDisconnect() =>
            CheckCommandResult(Connector.SendCommand("<command id=\"disconnect\"/>"));

        public void GetServerStatus() =>
            CheckCommandResult(Connector.SendCommand("<command id=\"server_status\"/>"));

        public void GetSecurities() =>
            CheckCommandResult(Connector.SendCommand("<command id=\"get_securities\"/>"));

        public void GetSecuritiesInfo(int market, string secCode) =>
            CheckCommandResult(Connector.SendCommand(
                "<command id=\"get_securities_info\"><security>",
                "<market>", market.ToString(), "</market>",
                "<seccode>", secCode, "</seccode>",
                "</security></command>"));

        /// <summary>
        /// The invariant format keeps the decimal separator a dot in price and condition fields.
        /// For example, 12.5 is sent as "12.5" even where the current culture would write "12,5".
        /// </summary>
        private static readonly NumberFormatInfo numFmt = NumberFormatInfo.InvariantInfo;

        /// <summary>
        /// Shared by Subscribe and Unsubscribe. The entity argument is the name of the element that
        /// wraps the security.
        /// </summary>
        private void Subscr(string action, string entity,
                            string board, string secCode) =>
            CheckCommandResult(Connector.SendCommand(
                "<command id=\"", action, "\">",
                "<", entity, ">",
                "<security>",
                    "<board>", board, "</board>",
                    "<seccode>", secCode, "</seccode>",
                "</security>",
                "</", entity, ">",
                "</command>"));

        public void Subscribe(string entity, string board, string secCode) =>
            Subscr("subscribe", entity, board, secCode);

        public void Unsubscribe(string entity, string board, string secCode) =>
            Subscr("unsubscribe", entity, board, secCode);

        /// <summary>
        /// securities is a flat array of board and code pairs: element 0 is a board, element 1 its
        /// code, and so on. Each pair adds five pieces, plus one opening and one closing piece, so
        /// four entries (two pairs) need 2*5+2 = 12 slots. Every security asks for ticks from trade
        /// number 1, and the filter is set to true.
        /// </summary>
        public void SubscribeTicks(string[] securities)
        {
            var cmd = new string[securities.Length / 2 * 5 + 2];
            int j = 0;
            cmd[j++] = "<command id=\"subscribe_ticks\">";
            for (int i = 0; i < securities.Length; i += 2)
            {
                cmd[j++] = "<security><board>";
                cmd[j++] = securities[i];     // board
                cmd[j++] = "</board><seccode>";
                cmd[j++] = securities[i + 1]; // secCode
                cmd[j++] = "</seccode>" +
                           "<tradeno>1</tradeno></security>";
            }
            cmd[j] = "<filter>true</filter></command>";
            CheckCommandResult(Connector.SendCommand(cmd));
        }

        /// <summary>
        /// First checks the result as a command result, then reads the text between transactionid="
        /// and the next quote. For &lt;result success="true" transactionid="42"/&gt; it returns 42.
        /// A missing attribute or an unclosed quote throws TXmlConnectorException, and non-numeric
        /// text makes int.Parse throw.
        /// </summary>
        private static int GetTId(string result)
        {
            CheckCommandResult(result);
            int begin = result.IndexOf("transactionid=\"");
            if (begin == -1)
                throw new TXmlConnectorException(
                    "'transactionid' attribute is missing");
            begin += "transactionid=\"".Length;
            int end = result.IndexOf('"', begin);
            if (end == -1)
                throw new TXmlConnectorException(
                    "'transactionid' attribute has error value");
            return int.Parse(result.Substring(begin, end - begin));
        }

        /// <summary>
        /// Returns the transaction id, which CancelOrder accepts. Unfilled quantity is kept in the
        /// queue. extraTag is inserted as is just before the closing tag, so it must already be
        /// well-formed XML or empty.
        /// </summary>
        public int SendOrder(string board, string secCode, string client,
                             double price, int quantity, string op,
                             string brokerref, string extraTag) =>
            GetTId(Connector.SendCommand(
                "<command id=\"neworder\">",
                "<security>",
                    "<board>", board, "</board>",
                    "<seccode>", secCode, "</seccode>",
                "</security>",
                "<client>", client, "</client>",
                "<price>", price.ToString(numFmt), "</price>",
                "<quantity>", quantity.ToString(), "</quantity>",
                "<buysell>", op, "</buysell>",
                "<brokerref>", brokerref, "</brokerref>",
                "<unfilled>PutInQueue</unfilled>",
                extraTag,
                "</command>"));

        /// <summary>
        /// Same layout as SendOrder plus the condition type and value, with the value in invariant
        /// format. Both validity bounds are sent as 0.
        /// </summary>
        public int SendCondOrder(string board, string secCode, string client,
                                 double price, int quantity, string op,
                                 string brokerref, string condType,
                                 double condValue, string extraTag) =>
            GetTId(Connector.SendCommand(
                "<command id=\"newcondorder\">",
                "<security>",
                    "<board>", board, "</board>",
                    "<seccode>", secCode, "</seccode>",
                "</security>",
                "<client>", client, "</client>",
                "<price>", price.ToString(numFmt), "</price>",
                "<quantity>", quantity.ToString(), "</quantity>",
                "<buysell>", op, "</buysell>",
                "<brokerref>", brokerref, "</brokerref>",
                "<cond_type>", condType, "</cond_type>",
                "<cond_value>", condValue.ToString(numFmt), "</cond_value>",
                "<validafter>0</validafter>",
                "<validbefore>0</validbefore>",
                extraTag,
                "</command>"));

        /// <summary>
        /// tid is the value returned by SendOrder or SendCondOrder.
        /// </summary>
        public void CancelOrder(int tid) =>
            CheckCommandResult(Connector.SendCommand(
                "<command id=\"cancelorder\">",
                "<transactionid>", tid.ToString(), "</transactionid>",
                "</command>"));

        /// <summary>
        /// Both passwords are escaped because they are written into attribute values.
        /// </summary>
        public void ChangePassword(string oldPassword, string newPassword) =>
            CheckCommandResult(Connector.SendCommand(
                "<command id=\"change_pass\" oldpass=\"",
                SecurityElement.Escape(oldPassword),
                "\" newpass=\"",
                SecurityElement.Escape(newPassword),
                "\"/> "));
    }
}
