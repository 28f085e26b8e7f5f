/*
 * Wraps TXmlConnector so that each public method either returns normally or throws an Exception
 * carrying the server's error text. Each method builds an XML command from string pieces, passes
 * them to TXmlConnector.SendCommand and checks the reply. Lifecycle calls (Initialize,
 * UnInitialize, SetLogLevel) go through CheckCommonResult, where any non-null reply is a failure.
 * Commands go through CheckCommandResult, where only a reply beginning with result success="true"
 * counts as success. The two order methods also pass through GetTId to return the transaction id,
 * and ParseDateTime converts timestamp text using the invariant culture.
 */
using System;

namespace TXml
{
    internal static class TXmlHelper
    {
        /// <summary>
        /// Set only after the connector's reply passes CheckCommonResult, so a failed Initialize
        /// leaves it false and a failed UnInitialize leaves it true.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        static string Esc(string value)
        {
            // Escapes the XML special characters so that user text can sit inside element content
            // or attribute values without breaking the command.
            return System.Security.SecurityElement.Escape(value);
        }

        /// <summary>
        /// Finds the first &lt;node&gt; and the last &lt;/node&gt; and throws with the text between
        /// them; if either tag is absent it returns without throwing. Example: for
        /// "&lt;result&gt;&lt;error&gt;bad&lt;/error&gt;&lt;/result&gt;" and node "error", begin
        /// becomes 8+7=15 and end is 18, so the message is "bad".
        /// </summary>
        static void TryThrowException(string result, string node)
        {
            string start = "<" + node + ">", stop = "</" + node + ">";
            int begin;
            
            if ((begin = result.IndexOf(start)) != -1)
            {
                int end;
                
                if ((end = result.LastIndexOf(stop)) != -1)
                {
                    begin += start.Length;
                    
                    throw new Exception(result.Substring(begin, end - begin));
                }
            }
        }

        /// <summary>
        /// A null reply means success; any other reply throws, using the &lt;error&gt; content when
        /// present.
        /// </summary>
        static void CheckCommonResult(string result)
        {
            if (result != null)
            {
                TryThrowException(result, "error");
                
                // Reached only when no <error> element was found, so the whole reply becomes the
                // message.
                throw new Exception(result);
            }
        }

        /// <summary>
        /// An empty or whitespace reply is a failure, and so is any reply without the success
        /// prefix. The &lt;message&gt; text is preferred over the &lt;error&gt; text, and the raw
        /// reply is the last resort.
        /// </summary>
        static void CheckCommandResult(string result)
        {
            if (String.IsNullOrWhiteSpace(result))
                throw new Exception("Empty command result");

            if (!result.StartsWith("<result success=\"true\""))
            {
                TryThrowException(result, "message");
                TryThrowException(result, "error");
                
                throw new Exception(result);
            }
        }
        
        /// <summary>
        /// Calls the connector only when not already initialized, so repeated calls do nothing.
        /// </summary>
        public static void Initialize(string logPath, int logLevel)
        {
            if (!IsInitialized)
            {
                CheckCommonResult(TXmlConnector.Initialize(logPath, logLevel));

                IsInitialized = true;
            }
        }

        public static void UnInitialize()
        {
            if (IsInitialized)
            {
                CheckCommonResult(TXmlConnector.UnInitialize());

                IsInitialized = false;
            }
        }
        
        public static void SetLogLevel(int logLevel)
        {
            CheckCommonResult(TXmlConnector.SetLogLevel(logLevel));
        }

        /// <summary>
        /// Login, password and the proxy address, login and password are escaped, while host, port,
        /// rqdelay, proxy type and proxy port are inserted as given. Millisecond timestamps are
        /// always requested.
        /// </summary>
        public static void SendConnect(string login, string password, string server, string port, string rqDelay,
            string proxyType, string proxyAddr, string proxyPort, string proxyLogin, string proxyPassword,
            int sessionTimeout, int requestTimeout)
        {
            string proxyConfig;

            // An empty proxyType leaves out the <proxy> element, and the login and password
            // attributes appear only when proxyLogin is non-empty. Example: type "HTTP", addr "h",
            // port "8080" and no login give <proxy type="HTTP" addr="h" port="8080"/>.
            if (!String.IsNullOrEmpty(proxyType))
            {
                var sb = new System.Text.StringBuilder(128);

                sb.Append("<proxy type=\"");
                sb.Append(proxyType);
                sb.Append("\" addr=\"");
                sb.Append(Esc(proxyAddr));
                sb.Append("\" port=\"");
                sb.Append(proxyPort);
                
                if (!String.IsNullOrEmpty(proxyLogin))
                {
                    sb.Append("\" login=\"");
                    sb.Append(Esc(proxyLogin));
                    sb.Append("\" password=\"");
                    sb.Append(Esc(proxyPassword));
                }
                
                sb.Append("\"/>");

                proxyConfig = sb.ToString();
            }
            else
                proxyConfig = string.Empty;

            CheckCommandResult(TXmlConnector.SendCommand(
                "<command id=\"connect\">",
                "<login>", Esc(login), "</login>",
                "<password>", Esc(password), "</password>",
                "<host>", server, "</host>",
                "<port>", port, "</port>",
                "<milliseconds>true</milliseconds>",
                proxyConfig,
                "<rqdelay>", rqDelay, "</rqdelay>",
                "<session_timeout>", sessionTimeout.ToString(), "</session_timeout>",
                "<request_timeout>", requestTimeout.ToString(), "</request_timeout>",
                "</command>"));
        }

        public static void SendDisconnect()
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"disconnect\"/>"));
        }

        public static void GetServerStatus()
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"server_status\"/>"));
        }

        public static void GetSecurities()
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"get_securities\"/>"));
        }

        public static void GetSecuritiesInfo(int market, string secCode)
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"get_securities_info\"><security><market>",
                market.ToString(), "</market><seccode>", secCode, "</seccode></security></command>"));
        }
        
        /// <summary>
        /// Shared by Subscribe and Unsubscribe: action becomes the command id, and entity names the
        /// element wrapping one board/seccode pair. Example: ("subscribe", "quotes", "B", "S")
        /// sends &lt;command
        /// id="subscribe"&gt;&lt;quotes&gt;&lt;security&gt;&lt;board&gt;B&lt;/board&gt;&lt;seccode&gt;S&lt;/seccode&gt;&lt;/security&gt;&lt;/quotes&gt;&lt;/command&gt;.
        /// </summary>
        static void Subscr(string action, string entity, string board, string secCode)
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"", action, "\"><", entity,
                "><security><board>", board, "</board><seccode>", secCode, "</seccode></security></",
                entity, "></command>"));
        }

        public static void Subscribe(string entity, string board, string secCode)
        {
            Subscr("subscribe", entity, board, secCode);
        }

        public static void Unsubscribe(string entity, string board, string secCode)
        {
            Subscr("unsubscribe", entity, board, secCode);
        }

        /// <summary>
        /// securities is a flat list of board, seccode, board, seccode and so on, so its length
        /// must be even. Each pair takes five pieces, and two more pieces open and close the
        /// command. For four entries that is 4/2*5+2 = 12 slots.
        /// </summary>
        public static void SubscribeTicks(string[] securities)
        {
            var args = new string[securities.Length / 2 * 5 + 2];
            var i = 0;
            
            args[i++] = "<command id=\"subscribe_ticks\">";
            
            for (var j = 0; j < securities.Length; j += 2)
            {
               args[i++] = "<security><board>";
               args[i++] = securities[j];
               args[i++] = "</board><seccode>";
               args[i++] = securities[j + 1];
               // Every security asks for ticks starting from trade number 1.
               args[i++] = "</seccode><tradeno>1</tradeno></security>";
            }
            
            // After the loop, i indexes the final slot, which is 11 in the two-pair example.
            args[i] = "<filter>true</filter></command>";
            
            CheckCommandResult(TXmlConnector.SendCommand(args));
        }

        /// <summary>
        /// Checks the reply like any command, then reads the first transactionid="..." value.
        /// Example: &lt;result success="true" transactionid="42"/&gt; yields 42. Int32.Parse throws
        /// if the value is not an integer.
        /// </summary>
        static int GetTId(string result)
        {
            CheckCommandResult(result);

            int trStart = result.IndexOf("transactionid=\"");
            
            if (trStart == -1)
                throw new Exception("'transactionid' attribute is missing");
            
            trStart += "transactionid=\"".Length;
            
            int trEnd = result.IndexOf('"', trStart);
            
            if (trEnd == -1)
                throw new Exception("'transactionid' attribute has error value");
            
            return Int32.Parse(result.Substring(trStart, trEnd - trStart));
        }

        /// <summary>
        /// Returns the transaction id that CancelOrder later takes. Price uses the invariant
        /// culture, so the decimal separator is always a dot. Board, seccode, client, buysell,
        /// brokerref and extraTag are inserted unescaped, and extraTag lands just before
        /// &lt;/command&gt; so it can carry extra elements.
        /// </summary>
        public static int SendOrder(string board, string secCode, string client, double price, int quantity, string op,
            string brokerref, string extraTag)
        {
            return GetTId(TXmlConnector.SendCommand("<command id=\"neworder\"><security><board>", board,
                "</board><seccode>", secCode, "</seccode></security><client>", client, "</client><price>",
                price.ToString(numFmt), "</price><quantity>", quantity.ToString(), "</quantity><buysell>",
                op, "</buysell><brokerref>", brokerref, "</brokerref><unfilled>PutInQueue</unfilled>",
                extraTag, "</command>"));
        }
        
        /// <summary>
        /// Same layout as SendOrder plus the condition type and value, with the value also in
        /// invariant format. validafter and validbefore are fixed at 0.
        /// </summary>
        public static int SendCondOrder(string board, string secCode, string client, double price, int quantity,
            string op, string brokerref, string condType, double condValue, string extraTag)
        {
            return GetTId(TXmlConnector.SendCommand("<command id=\"newcondorder\"><security><board>", board,
                "</board><seccode>", secCode, "</seccode></security><client>", client, "</client><price>",
                price.ToString(numFmt), "</price><quantity>", quantity.ToString(), "</quantity><buysell>",
                op, "</buysell><brokerref>", brokerref,
                "</brokerref><cond_type>", condType, "</cond_type><cond_value>", condValue.ToString(numFmt),
                "</cond_value><validafter>0</validafter><validbefore>0</validbefore>",
                extraTag, "</command>"));
        }
        
        public static void CancelOrder(int tid)
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"cancelorder\"><transactionid>", tid.ToString(),
                "</transactionid></command>"));
        }
        
        /// <summary>
        /// Both passwords are escaped because they are placed inside attribute values.
        /// </summary>
        public static void ChangePassword(string oldPassword, string newPassword)
        {
            CheckCommandResult(TXmlConnector.SendCommand("<command id=\"change_pass\" oldpass=\"", Esc(oldPassword),
                "\" newpass=\"", Esc(newPassword), "\"/> "));
        }
        
        // DateTime format: "dd.MM.yyyy HH:mm:ss.fff"
        //                  "dd.MM.yyyy HH:mm:ss"
        //                  "HH:mm:ss.fff"
        //                  "HH:mm:ss"
        static readonly string[] dateTimeFormats = { "dd.MM.yyyy HH:mm:ss.fff", "HH:mm:ss.fff",
            "dd.MM.yyyy HH:mm:ss", "HH:mm:ss" };

        /// <summary>
        /// Used by both order methods for culture-independent number text.
        /// </summary>
        static readonly System.Globalization.NumberFormatInfo numFmt =
            System.Globalization.NumberFormatInfo.InvariantInfo;

        static readonly System.Globalization.DateTimeFormatInfo dateTimeFormatInfo =
            System.Globalization.DateTimeFormatInfo.InvariantInfo;

        /// <summary>
        /// Tries each pattern in dateTimeFormats. With DateTimeStyles.None, a time-only input gets
        /// the current date. Text matching no pattern, including null, yields DateTime.MinValue
        /// instead of an exception.
        /// </summary>
        public static DateTime ParseDateTime(string str)
        {
            DateTime dt;

            if (!DateTime.TryParseExact(str, dateTimeFormats, dateTimeFormatInfo,
                System.Globalization.DateTimeStyles.None, out dt))
            {
                return DateTime.MinValue;
            }

            return dt;
        }
    }
}
