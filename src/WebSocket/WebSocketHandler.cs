/*
 * Validates an incoming handshake of the two-key form and answers it. ValidateRequest takes the
 * last 8 received bytes as the challenge and applies optional origin and host checks against the
 * values held in ConnectionHandler. On success it sends a response whose last 16 bytes are the MD5
 * digest that ComputeDigest builds from both decoded keys and the challenge.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace WebSocket
{
	class WebSocketHandler : Handlers.ConnectionHandler
	{
		protected override bool ValidateRequest(Models.WebSocketConnection connection)
		{
			// At least 9 bytes must be pending, since the final 8 are taken as the challenge.
			if (connection.pendingCount > 8)
			{
				WebSocketHandshake.HandshakeRequest request = new WebSocketHandshake.HandshakeRequest(new ArraySegment<byte>(connection.receiveBuffer, connection.pendingCount - 8, 8), connection.httpRequest);
				if (request.IsComplete())
				{
					if (!String.IsNullOrEmpty(Comet.Runtime.CometRuntime.LicenseKey))
						Handlers.ConnectionHandler.SetExpectedOrigin(Licensing2.NativeHelper.DecryptString(6));
					// An empty expected origin skips the origin checks, and an empty expected key
					// skips the host check.
					if (!String.IsNullOrEmpty(Handlers.ConnectionHandler.GetExpectedOrigin()))
					{
						if (Handlers.ConnectionHandler.GetExpectedOrigin() == Licensing2.NativeHelper.DecryptString(28))
						{
							if (!request.Origin.StartsWith(Licensing2.NativeHelper.DecryptString(50)) && !(request.Origin == Licensing2.NativeHelper.DecryptString(88)))
							{
								IxriLin.Comet.CometWorker.AddLog(
									Licensing2.NativeHelper.DecryptString(124));
								return false;
							}
						}
						else if (request.Origin != Licensing2.NativeHelper.DecryptString(262) + Handlers.ConnectionHandler.GetExpectedOrigin())
							return false;
					}
					if (Handlers.ConnectionHandler.GetExpectedKey() != string.Empty)
					{
						// Host must be the expected key, a separator and this server's listen
						// port.
						if (request.Host != Handlers.ConnectionHandler.GetExpectedKey() + Licensing2.NativeHelper.DecryptString(280) + connection.server.GetListenPort().ToString())
							return false;
					}
					WebSocketResponse.HandshakeResponse response = CreateResponse(request);
					SendResponse(response, connection);
					return true;
				}
			}
			return false;
		}

		private static WebSocketResponse.HandshakeResponse CreateResponse(WebSocketHandshake.HandshakeRequest request)
		{
			WebSocketResponse.HandshakeResponse response = new WebSocketResponse.HandshakeResponse();
			response.Location = Licensing2.NativeHelper.DecryptString(286) + request.Host + request.Path;
			response.Origin = request.Origin;
			response.SetSubProtocol(request.GetExtraHeaders());
			response.SetResponseDigest(ComputeDigest(request.Key1, request.Key2, request.GetChallengeBytes()));
			return response;
		}

		private static void SendResponse(WebSocketResponse.HandshakeResponse response, Models.WebSocketConnection connection)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(response.ToString());
			// The last 16 bytes of the encoded text are overwritten with the raw digest, so the
			// response text must end with 16 single-byte placeholder characters.
			Array.Copy(response.GetResponseDigest(), 0, data, data.Length - 16, 16);
			connection.SocketState.WriteBytes(data, true, false);
		}

		private static byte[] DecodeKey(string key)
		{
			int spaces = CountChar(ref key, ' ');
			string digits = "";
			for (int i = 0; i < key.Length; i++)
				if (Char.IsDigit(key, i))
					digits += key[i];
			// The digits are joined and divided by the number of spaces, then written big-endian;
			// for "1 2 3" the digits 123 over 2 spaces give 61, bytes 00 00 00 3D.
			int value = (int)((long.Parse(digits) / spaces));
			byte[] bytes = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes);
			return bytes;
		}

		private static byte[] ComputeDigest(string key1, string key2, ArraySegment<byte> challenge)
		{
			// Layout: 4 bytes from key1, 4 from key2, then the 8 challenge bytes.
			byte[] data = new byte[16];
			Array.Copy(DecodeKey(key1), 0, data, 0, 4);
			Array.Copy(DecodeKey(key2), 0, data, 4, 4);
			Array.Copy(challenge.Array, challenge.Offset, data, 8, 8);
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			return md5.ComputeHash(data);
		}

		internal static int CountChar(ref string text, char value)
		{
			int count = 0;
			foreach (char c in text) 
				if (c == value)
					count++;
			return count;
		}

		internal static void ReverseBytes(ref byte[] data)
		{
			int last = data.Length - 1;
			// Swaps pairs from both ends toward the middle; a length of 5 gives last 4 and half 2,
			// swapping 0 with 4 and 1 with 3, and an empty array gives half 0.
			int half = (last % 2 == 0 ? last : last + 1) / 2;
			for (int i = 0; i < half; i++)
			{
				byte temp = data[last - i];
				data[last - i] = data[i];
				data[i] = temp;
			}
		}

		public WebSocketHandler()
		{
			Bootstrap.InliningGuard.Prime();
		}
	}
}
