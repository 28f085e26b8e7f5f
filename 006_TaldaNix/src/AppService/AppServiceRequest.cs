/*
 * Builds a pipe-separated text request from the program version, the request type, environment and
 * user ids, the license key state and the workspace counters, then posts it as UTF-8 and parses
 * the reply into an AppServiceReply. The reply must start with the signature, and its second field
 * is a ReplyFlags bitmask that decides which optional fields follow. Any network, format or index
 * failure is caught, and its message is stored in the reply's Error.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using TaldaNix.Licensing;

namespace TaldaNix.AppService
{
	/// <summary>
	/// Static methods set to communicate with the application service.
	/// </summary>
	public static class AppServiceRequest
	{
		private const String signature = "TaldaNix AppService Protocol";
		private const String appServiceUrl = "http://www.tradeservice.example/appservice";
		private const Int32 responseMaxLength = 1024;
		private static readonly Char[] separator = { '|' };
		/// <summary>
		/// Reply state values are seconds since 1970, and they are added to this local-time base.
		/// </summary>
		private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1).ToLocalTime();
		private const String keyExpireFmt = "dd.MM.yyyy HH:mm:ss";

		/// <summary>
		/// Set bits are read in declaration order, so this order fixes the field order of the
		/// reply; for example, flags 5 means fields[2..3] hold the message id and text, and
		/// fields[4..5] hold the two state times.
		/// </summary>
		[Flags]
		private enum ReplyFlags
		{
			None = 0,
			Message = 1,
			LicenseKey = 2,
			SrvState = 4,
			KeyBack = 8,
		}

		/// <summary>
		/// Sends the HTTP request to the application service.
		/// </summary>
		/// <param name="requestType">The request type.</param>
		/// <param name="text">The request-specific initial data.</param>
		/// <param name="secInfo">The security information.</param>
		/// <returns>The server response.</returns>
		public static AppServiceReply Send(RequestType requestType, String text, String secInfo = null)
		{
			var sep = separator[0];
			LicenseKey licenseKey = License.GetKey();
			String licenseKeyText, keyExpire;
			if (licenseKey != null)
			{
				licenseKeyText = licenseKey.ToString();
				// A key that never expires is sent as "*" instead of a date.
				keyExpire = (licenseKey.ExpireDateTime == DateTime.MaxValue) ? "*" :
					licenseKey.ExpireDateTime.ToString(keyExpireFmt);
			}
			else
			{
				// "-" means no key text at all, and "--" means key text is present but GetKey
				// returned null.
				licenseKeyText = string.IsNullOrWhiteSpace(License.KeyText) ? "-" : "--";
				keyExpire = String.Empty;
			}
			Int32 lastId, flags;
			if (Env.Workspace != null)
			{
				lastId = Env.Workspace.AppSvcLastId;
				flags = Env.Workspace.AppSvcFlags;
			}
			else lastId = flags = -1;
			var bodyText = new StringBuilder();
			bodyText.Append(signature); bodyText.Append(sep);
			// Packs the version into one integer: major in the top byte, minor in the next, and
			// the low 16 bits of build; 2.3.1234 gives 33554432 + 196608 + 1234 = 33752274.
			bodyText.Append((Program.Version.Major << 24) | (Program.Version.Minor << 16) |
				(Program.Version.Build & 65535)); bodyText.Append(sep);
			bodyText.Append((Int32)requestType); bodyText.Append(sep);
			bodyText.Append(Environment.OSVersion); bodyText.Append(sep);
			bodyText.Append(Env.Id); bodyText.Append(sep);
			bodyText.Append(Env.UserId); bodyText.Append(sep);
			bodyText.Append(licenseKeyText); bodyText.Append(sep);
			bodyText.Append(keyExpire); bodyText.Append(sep);
			// A null secInfo appends nothing and leaves an empty field.
			bodyText.Append(secInfo); bodyText.Append(sep);
			bodyText.Append(Program.Token.ToString("X")); bodyText.Append(sep);
			bodyText.Append(lastId); bodyText.Append(sep);
			bodyText.Append(flags); bodyText.Append(sep);
			bodyText.Append(text);

			var response = new AppServiceReply();
			try
			{
				var request = WebRequest.Create(appServiceUrl);
				request.Method = "POST";
				request.ContentType = "text/plain; charset=utf-8";
				var data = Encoding.UTF8.GetBytes(bodyText.ToString());
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);

				using (var httpResponse = (HttpWebResponse)request.GetResponse())
				using (var stream = httpResponse.GetResponseStream())
				{
					// Only a single Read of at most responseMaxLength bytes is parsed.
					data = new Byte[responseMaxLength];
					var length = stream.Read(data, 0, data.Length);
					bodyText.Clear();
					bodyText.Append(Encoding.UTF8.GetString(data, 0, length));
					var fields = bodyText.ToString().Split(separator);
					if ((fields.Length < 2)|| (fields[0] != signature))
						throw new Exception("Incorrect reply");

					var respFlags = (ReplyFlags)Int32.Parse(fields[1]);
					var fieldIndex = 2;
					if ((respFlags & ReplyFlags.Message) != 0)
					{
						response.MessageId = Int32.Parse(fields[fieldIndex++]);
						response.Message = fields[fieldIndex++];
					}
					if ((respFlags & ReplyFlags.LicenseKey) != 0)
						response.LicenseKey = fields[fieldIndex++];
					if ((respFlags & ReplyFlags.SrvState) != 0)
					{
						response.State1 = unixEpoch.AddSeconds(Int32.Parse(fields[fieldIndex++]));
						response.State2 = unixEpoch.AddSeconds(Int32.Parse(fields[fieldIndex++]));
					}
					if ((respFlags & ReplyFlags.KeyBack) != 0)
						response.KeyBack = true;
				}
			}
			catch (Exception e) { response.Error = e.Message; }
			return response;
		}
	}
}
