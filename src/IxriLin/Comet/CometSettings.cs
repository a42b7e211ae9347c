#region Using Directives

using System;
using IxriLin.Comet;
using System.Text;
using System.Web.Hosting;
using System.Configuration;

#endregion


namespace IxriLin.Comet
{
	/// <summary>
	/// Holds process-wide settings for the comet server. The static constructor sets defaults and
	/// then applies overrides from appSettings, so the first touch of any member already sees
	/// configured values.
	/// </summary>
	public static class CometSettings
	{
		#region Fields

		/// <summary>
		/// Set by the socket listener when its start fails with a matching message, so other code
		/// can tell the socket port could not be bound.
		/// </summary>
		internal static bool PortInUse;
		internal static string HandlerTargetName;
		internal static bool ChunkedModeEnabled;
		internal static bool CrossDomainEnabled;
		internal static string ClientSocketAddress;
		internal static int SocketPortNumber;
		internal static System.Net.IPAddress SocketServerAddress;
		internal static int CubeSocketPortNumber;
		internal static System.Net.IPAddress CubeSocketAddress;
		internal static int SenderQueueSize;
		internal static string SocketOriginName;
		internal static bool AcceptDesktopClientsEnabled;
		internal static bool Base64Enabled;
		internal static System.Text.Encoding SerializationTextEncoding;
		internal static bool ReservedFlag;
		internal static string CubeHostName;
		internal static int QueueCapacity;
		internal static bool ConfigLoaded;
		internal static string ResourceOutputCharsetName;
		/// <summary>
		/// The scheme part of another node's handler URL, which RedirectToHandler completes with
		/// the node's address and the handler path.
		/// </summary>
		internal static string CometUrl = "http://";
		/// <summary>
		/// The timeouts below appear to be in milliseconds; for example, the listener default of
		/// 90000 equals 90 seconds.
		/// </summary>
		private static int listenerTimeout;
		private static int reconnectToSameInstanceTimeout;
		private static int clientTimeout;
		private static int connectionLostTimeout;
		private static bool logClientScripts;
		private static string uploadTarget;
		private static string resourceTarget;
		private static bool autoReconnectOnPageBacks;

		#endregion


		#region Properties

/// <summary>
/// Retrieves or sets the name of the Resource Handler. 
/// This needs to be changed only when multiple Comet instances are used
/// on same website. DO NOT change otherwise.
/// </summary>
		public static string HandlerTarget
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.HandlerTargetName;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.HandlerTargetName = value;
            }
        }

/// <summary>
/// Retrieves or sets the value which determines wether chunked encoded
/// http responses should be used for http streaming. Occasionally
/// proxies and firewalls block content that uses chunked encoding. So
/// if it is blocked on your servers, just set this to false,but this
/// will sacrifice performance gains that come with chunked encoding,
/// as in this case the server will automatically chunk the response,
/// instead of just sending it. Does not apply to socket mode.
/// </summary>
		public static bool ChunkedMode
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.ChunkedModeEnabled;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.ChunkedModeEnabled = value;
            }
        }

        /// <summary>
        /// The licence key the site hands in; the licence checks read it.
        /// </summary>
        public static string LicenseKey
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return global::Comet.Runtime.CometRuntime.LicenseKey;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                global::Comet.Runtime.CometRuntime.LicenseKey = value;
            }
        }

        /// <summary>
        /// Reads true only when both conditions hold: LicenseKey is null or empty, and the flag is
        /// set. A non-empty key makes this read false whatever was assigned, so the getter can
        /// disagree with the value just set.
        /// </summary>
        public static bool CrossDomain
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return string.IsNullOrEmpty(global::Comet.Runtime.CometRuntime.LicenseKey) && CometSettings.CrossDomainEnabled;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.CrossDomainEnabled = value;
            }
        }

/// <summary>
/// Retrieves or sets the client side socket's name 
/// (example: domain:1244). This needs to be changed only when 
/// multiple Comet instances are used on same website. DO NOT change
///  otherwise.
/// </summary>
/// <note>If this domain is used for socket connections on multiple
/// computers, make sure IxriLin server is accessible on the subdomain
/// specified here.</note>
		public static string ClientSocketURL
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.ClientSocketAddress;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.ClientSocketAddress = value;
            }
        }

/// <summary>
/// Retrieves or sets the port on which IxriLin server will be listening for 
/// Flash socket connections. Value of this property is overridden in the 
/// Web.config file if it is specified there.
/// </summary>
		public static int SocketPort
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.SocketPortNumber;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.SocketPortNumber = value;
                // Connecting needs both an address and a port, so each setter checks the other
                // half. Whichever is assigned last triggers Connect. IPAddress.None is compared by
                // reference, so only the default instance counts as unset. Port 65535 itself is
                // excluded by the strict upper bound.
                if ((object)CometSettings.SocketServerAddress != (object)System.Net.IPAddress.None && value > 0 && value < 65535)
                    CometSessions.CometClientManager.Connect();
            }
        }

/// <summary>
/// Retrieves or sets the IP address on which IxriLin will be listening
/// for Flash socket connections. Value of this property is overridden 
/// in Web.config file if it is specified there.
/// </summary>
		public static System.Net.IPAddress SocketServerIP
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.SocketServerAddress;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.SocketServerAddress = value;
                // Same pairing rule as the SocketPort setter: connect only once the port is
                // already in 1..65534. Setting the address before the port therefore defers the
                // connect until the port setter runs.
                if ((object)value != (object)System.Net.IPAddress.None && CometSettings.SocketPortNumber > 0 && CometSettings.SocketPortNumber < 65535)
                    CometSessions.CometClientManager.Connect();
            }
        }

		/// <summary>
		/// Read-only; only the configuration load can change it. It stays -1 when the key is absent
		/// or does not parse.
		/// </summary>
		public static int CubeSocketPort
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.CubeSocketPortNumber;
            }
        }

		/// <summary>
		/// Read-only; it stays IPAddress.None unless the configuration supplies a parseable
		/// address.
		/// </summary>
		public static System.Net.IPAddress CubeSocketIP
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.CubeSocketAddress;
            }
        }

/// <summary>
/// Retrieves or sets the value which determines number of sockets used
/// for connecting to IxriLin server from flash clients. If your
/// application needs more messages per second (for a single application
/// instance), you will need to increase this. 
/// Accepted values are between 20 and 50. Default value is 20.
/// </summary>
		public static int SenderQueue
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.SenderQueueSize;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Values outside 20..50 are ignored without an error, so the previous size, 20 by
                // default, stays in effect.
                if (value >= 20 && value <= 50)
                    CometSettings.SenderQueueSize = value;
            }
        }

/// <summary>
/// Retrieves or sets the value which will be checked against the
/// registered client handshake request's origin property.
/// Set this only when AcceptDesktopClients property is false.
/// <seealso cref="IxriLin.Comet.CometSettings.AcceptDesktopClients"/>
/// </summary>
		public static string SocketOrigin
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.SocketOriginName;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // The new origin is passed to an already connected client before the field is
                // stored, so a live connection picks up the change. With no client, only the field
                // is updated.
                if (CometSessions.CometClientManager.Client != null)
                    CometSessions.CometClientManager.Client.ContextName = value;
                CometSettings.SocketOriginName = value;
            }
        }

/// <summary>
/// Retrieves or sets the value which determines wether connections from
/// Flash desktop applications will be accepted. 
/// If your Flash client requires connections from desktop applications
/// then you should set this value to true. By default
/// this value is set to true.
/// <seealso cref="IxriLin.Comet.CometSettings.SocketOrigin"/>
/// </summary>
		public static bool AcceptDesktopClients
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.AcceptDesktopClientsEnabled;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.AcceptDesktopClientsEnabled = value;
            }
        }

/// <summary>
/// Retrieves or sets the value which determines wether data transferred
/// from the client and the server side table will be base 64 encoded.
/// Setting this to true will considerably increase the data
/// transfered over socket. Most of the times this is not needed.
/// Changing this value while a Flash Client is connected and a table 
/// has rows will result in deserialization errors.
/// </summary>
		public static bool Base64EncyrptedTransfers
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.Base64Enabled;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.Base64Enabled = value;
            }
        }

/// <summary>
/// Retrieves or sets the character encoding to be used for serialiation
/// of objects (strings, datasets, datatables, etc.)
/// during socket transfers. This is required for international character
/// support.
/// <MEMO> Returns UTF8 character encoding by default.</MEMO>
/// </summary>
		public static System.Text.Encoding SerializationEncoding
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.SerializationTextEncoding;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Null is ignored, so the encoding is never null and serialization can rely on it;
                // the default is UTF-8.
                if (value == null) return;
                CometSettings.SerializationTextEncoding = value;
            }
        }

/// <summary>
/// Returns the host string that is used for accessing Flash Cube,
/// as specified in the Web.Config file. Returns null if it is not set there.
/// </summary>
		public static string CubeHost
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.CubeHostName;
            }
        }

/// <summary>
/// Retrieves or sets the internal queue length for HTTP client side
/// table and IxriLin server table. Normally this does not need to be 
/// changed. Leave blank for default value.
/// </summary>
		public static int QueueLength
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.QueueCapacity;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.QueueCapacity = value;
            }
        }

		#endregion


		#region Static Constructors

		/// <summary>
		/// Order matters: every field gets its default first, and LoadFromAppSettings runs last so
		/// configuration overrides the defaults rather than the reverse.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static CometSettings()
		{
			CometSettings.PortInUse = false;
			CometSettings.HandlerTargetName = System.String.Empty;
			CometSettings.ChunkedModeEnabled = false;
			CometSettings.CrossDomainEnabled = false;
			CometSettings.ClientSocketAddress = "";
			// -1 and IPAddress.None mark the socket endpoint as unset; the SocketPort and
			// SocketServerIP setters use them to decide whether to connect.
			CometSettings.SocketPortNumber = -1;
			CometSettings.SocketServerAddress = System.Net.IPAddress.None;
			CometSettings.CubeSocketPortNumber = -1;
			CometSettings.CubeSocketAddress = System.Net.IPAddress.None;
			CometSettings.SenderQueueSize = 20;
			CometSettings.SocketOriginName = "";
			CometSettings.AcceptDesktopClientsEnabled = true;
			CometSettings.Base64Enabled = false;
			CometSettings.SerializationTextEncoding = System.Text.Encoding.UTF8;
			CometSettings.ReservedFlag = false;
			CometSettings.CubeHostName = null;
			// 0 here means no configured queue length.
			CometSettings.QueueCapacity = 0;
			CometSettings.ConfigLoaded = false;
			CometSettings.ResourceOutputCharsetName = Licensing2.NativeHelper.DecryptString(3444);
			CometSettings.listenerTimeout = 90000;
			CometSettings.reconnectToSameInstanceTimeout = 6000;
			// A client timeout of 0 is the default; the shown code places no range on it.
			CometSettings.clientTimeout = 0;
			CometSettings.connectionLostTimeout = 10000;
			CometSettings.uploadTarget = System.String.Empty;
			CometSettings.resourceTarget = Licensing2.NativeHelper.DecryptString(3456);
			CometSettings.autoReconnectOnPageBacks = true;
			// Runs inside the type initializer. An exception thrown here, for example from an
			// invalid reconnect timeout, surfaces as a TypeInitializationException on first use of
			// any member.
			LoadFromAppSettings();
		}

		#endregion


		#region Internal Methods

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void LoadHandlersQuietly()
		{
			// Any failure is swallowed so the caller always continues.
			try { EventRouting.EventRouter.LoadHandlers(); }
			catch {}
		}
		#endregion

		#region Private Methods

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void LoadFromAppSettings()
		{
			// A guard so repeated calls do not reapply configuration. The flag is only set part
			// way through, after the socket values are applied.
			if(CometSettings.ConfigLoaded) return;
			// All keys are read up front. A missing key yields null, and each block below treats
			// null as keep the default.
			string socketPortSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3488)];
			string socketServerSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3526)];
			string socketOriginSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3572)];
			string clientSocketSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3614)];
			string chunkedModeSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3662)];
			string base64Setting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3702)];
			string queueLengthSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3768)];
			string cubeSocketPortSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3808)];
			string cubeSocketIpSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3854)];
			string cubeHostSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3896)];
			string resourceTargetSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3930)];
			string handlerTargetSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(3976)];
			string uploadTargetSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4020)];
			string resourceCharsetSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4062)];
			string clientTimeoutSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4122)];
			string reconnectTimeoutSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4166)];
			string connectionLostTimeoutSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4244)];
			string listenerTimeoutSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4304)];
			string logClientScriptsSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4352)];
			string crossDomainSetting = System.Configuration.ConfigurationSettings.AppSettings[Licensing2.NativeHelper.DecryptString(4402)];
			// An empty value is treated like a missing key here, unlike several later settings
			// that only check for null.
			if(!String.IsNullOrEmpty(clientSocketSetting))
				CometSettings.ClientSocketAddress = clientSocketSetting;
			
			int cubeSocketPort;
			// A value that fails to parse leaves the default of -1. No range is checked, so any
			// int is accepted.
			if(!String.IsNullOrEmpty(cubeSocketPortSetting) && Int32.TryParse(cubeSocketPortSetting, out cubeSocketPort))
				CometSettings.CubeSocketPortNumber = cubeSocketPort;
            
			System.Net.IPAddress cubeSocketAddress;
			if(!String.IsNullOrEmpty(cubeSocketIpSetting) && System.Net.IPAddress.TryParse(cubeSocketIpSetting, out cubeSocketAddress))
				CometSettings.CubeSocketAddress = cubeSocketAddress;
            
			int socketPort;
			// The port is stored in the field directly, bypassing the SocketPort setter and its
			// connect. The address below goes through the SocketServerIP setter, so the port must
			// be assigned first for that setter to see a valid port and connect.
			if(!String.IsNullOrEmpty(socketPortSetting) && Int32.TryParse(socketPortSetting, out socketPort))
				CometSettings.SocketPortNumber = socketPort;
            
			System.Net.IPAddress socketAddress;
			// Assigning through the property can call Connect during the type initializer when the
			// port is in range.
			if(!String.IsNullOrEmpty(socketServerSetting) && System.Net.IPAddress.TryParse(socketServerSetting, out socketAddress))
				CometSettings.SocketServerIP = socketAddress;
            
			// Goes through the property, so an already connected client is updated as well.
			if(!String.IsNullOrEmpty(socketOriginSetting))
				CometSettings.SocketOrigin = socketOriginSetting;
			
			// Marked as loaded before the remaining keys are parsed, so if the exception below is
			// thrown, a later call will not retry.
			CometSettings.ConfigLoaded = true;
			if(reconnectTimeoutSetting != null)
			{
				// An unparseable value leaves the field as it is (by default 6000).
				int reconnectTimeout;
				if(Int32.TryParse(reconnectTimeoutSetting, out reconnectTimeout))
					CometSettings.reconnectToSameInstanceTimeout = reconnectTimeout;
				// Values at or above 2147473647, which is just below int.MaxValue, and negative
				// values stop loading with an exception.
				if(CometSettings.reconnectToSameInstanceTimeout < 0 || CometSettings.reconnectToSameInstanceTimeout >= 2147473647)
				{
					throw new System.Exception(Licensing2.NativeHelper.DecryptString(4442));
				}
			}
			if(chunkedModeSetting != null)
			{
				// Compared lower-cased and trimmed, so case and surrounding spaces do not matter.
				// Any value not in the accepted pair leaves the mode off; configuration can only
				// switch it on.
				chunkedModeSetting = chunkedModeSetting.ToLower().Trim();
				if(chunkedModeSetting == Licensing2.NativeHelper.DecryptString(4628) || chunkedModeSetting == Licensing2.NativeHelper.DecryptString(4634))
				{
					CometSettings.ChunkedModeEnabled = true;
				}
			}
			if(crossDomainSetting != null)
			{
				// Same one-way rule as chunked mode: configuration can enable cross-domain but
				// cannot disable it.
				crossDomainSetting = crossDomainSetting.ToLower().Trim();
				if(crossDomainSetting == Licensing2.NativeHelper.DecryptString(4646) || crossDomainSetting == Licensing2.NativeHelper.DecryptString(4652))
				{
					CometSettings.CrossDomainEnabled = true;
				}
			}
			if(base64Setting != null)
			{
				// Same one-way rule: configuration can enable base64 but cannot disable it.
				base64Setting = base64Setting.ToLower().Trim();
				if(base64Setting == Licensing2.NativeHelper.DecryptString(4664) || base64Setting == Licensing2.NativeHelper.DecryptString(4670))
				{
					CometSettings.Base64Enabled = true;
				}
			}
			if(queueLengthSetting != null)
			{
				try
				{
					// Parsed as Int16, so values above 32767 or non-numeric text throw, and the
					// exception is swallowed; QueueCapacity then keeps its previous value of 0.
					CometSettings.QueueCapacity = System.Convert.ToInt16(queueLengthSetting);
				}
				catch(System.Exception)
				{
				}
			}
			if(cubeHostSetting != null)
			{
				// Stored as given, even when empty; only a missing key keeps null.
				CometSettings.CubeHostName = cubeHostSetting;
			}
			if(handlerTargetSetting != null)
			{
				// Uses the property setter, which stores the value unchanged, even when empty.
				CometSettings.HandlerTarget = handlerTargetSetting;
			}
			if(uploadTargetSetting != null)
			{
				// Written to the field directly. The UploadTarget setter accepts a value only
				// while the target is still empty, so going through it would make a configured
				// value block later code assignments in the same way.
				CometSettings.uploadTarget = uploadTargetSetting;
			}
			if(resourceTargetSetting != null)
			{
				CometSettings.resourceTarget = resourceTargetSetting;
			}
			if(resourceCharsetSetting != null)
			{
				CometSettings.ResourceOutputCharsetName = resourceCharsetSetting;
			}
			if(clientTimeoutSetting != null)
			{
				// A parse failure writes 0. No range check is applied, unlike the public setters
				// for the other timeouts.
				Int32.TryParse(clientTimeoutSetting, out CometSettings.clientTimeout);
			}
			if(connectionLostTimeoutSetting != null)
			{
				// Bypasses the 8000..60000 range of the ConnectionLostTimeout setter; an
				// unparseable value leaves the field as it is (by default 10000).
				int lostTimeout;
				if(Int32.TryParse(connectionLostTimeoutSetting, out lostTimeout))
					CometSettings.connectionLostTimeout = lostTimeout;
			}
			if(listenerTimeoutSetting != null)
			{
				// Bypasses the 20000..600000 range of the ListenerTimeout setter; an unparseable
				// value leaves the field as it is (by default 90000).
				int listenTimeout;
				if(Int32.TryParse(listenerTimeoutSetting, out listenTimeout))
					CometSettings.listenerTimeout = listenTimeout;
			}
			if(logClientScriptsSetting != null)
			{
				// Boolean.TryParse accepts only "true" or "false", ignoring case. Anything else
				// writes false.
				Boolean.TryParse(logClientScriptsSetting, out CometSettings.logClientScripts);
			}
			// Optional hook: the type is looked up by name, and if it resolves, a parameterless
			// instance is created and one public method is invoked. If the type or method is
			// absent, this is skipped. Exceptions from the constructor or the invoked method
			// propagate out of the type initializer.
			System.Type type = System.Type.GetType(Licensing2.NativeHelper.DecryptString(4682));
			if(type != null)
			{
				object activator = System.Activator.CreateInstance(type);
				if(activator != null)
				{
					System.Reflection.MethodInfo method = type.GetMethod(Licensing2.NativeHelper.DecryptString(4768));
					if(method != null)
					{
						method.Invoke(activator, null);
					}
				}
			}
		}
		#endregion


		#region Public Properties

		public static string ResourceOutputCharset
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.ResourceOutputCharsetName;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.ResourceOutputCharsetName = value;
            }
        }

		public static int ListenerTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.listenerTimeout;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Out-of-range values, outside 20000..600000 (20 seconds to 10 minutes), are
                // ignored without an error.
                if (value <= 600000 && value >= 20000)
                    CometSettings.listenerTimeout = value;
            }
        }

		public static int ReConnectToSameInstanceTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.reconnectToSameInstanceTimeout;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Negative values are ignored. Unlike the configuration path, there is no upper
                // limit here.
                if (value < 0) return;
                CometSettings.reconnectToSameInstanceTimeout = value;
            }
        }

		public static int ClientTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.clientTimeout;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.clientTimeout = value;
            }
        }

		public static int ConnectionLostTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.connectionLostTimeout;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Accepted only within 8000..60000 (8 to 60 seconds); anything else is ignored.
                if (value <= 60000 && value >= 8000)
                    CometSettings.connectionLostTimeout = value;
            }
        }

		public static bool LogClientScripts
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.logClientScripts;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.logClientScripts = value;
            }
        }

		public static string UploadTarget
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.uploadTarget;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Write-once: a value is accepted only while the target is still the empty string,
                // so the first non-empty assignment, from configuration or code, sticks. Assigning
                // null also fills the slot, and after that no value is ever accepted.
                if (CometSettings.uploadTarget == String.Empty)
                    CometSettings.uploadTarget = value;
            }
        }

		public static string ResourceTarget
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.resourceTarget;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.resourceTarget = value;
            }
        }

		public static bool AutoReconnectOnPageBacks
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return CometSettings.autoReconnectOnPageBacks;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                CometSettings.autoReconnectOnPageBacks = value;
            }
        }

		#endregion

	}
}
