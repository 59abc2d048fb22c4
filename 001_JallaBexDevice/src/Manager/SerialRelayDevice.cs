/*
 * Operates a relay by holding one serial control line at its active level for a fixed time, then
 * returning it to idle. ActivateRelay blocks the calling thread for the whole pulse and restores
 * the idle level even if the wait is interrupted. The DTR and RTS variants pick the line, and the
 * inverse flag swaps the active and idle levels. Received data is not interpreted; Process only
 * logs it and empties the buffer.
 */
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Events;
using JallaBex.Support;
using log4net;
using System;
using System.Threading;

namespace JallaBex.Device.Manager
{
	public abstract class SerialRelayDevice : ClientDevice, IRelayDevice
	{
		private readonly TimeSpan relaisTime;

		protected SerialRelayDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, SerialClient client, long id, string name, int requestTimeout, TimeSpan relaisTime) :
			base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
		{
			this.relaisTime = relaisTime;
		}

		public void ActivateRelay(ActivateRelayCommand command)
		{
			// The pulse length is the relaisTime given at construction; the cast relies on the
			// constructor taking a SerialClient.
			ActivateRelay((SerialClient)client, relaisTime);
		}

		public void ReadRelayInfo(ReadRelayInfoCommand command)
		{
			throw new NotSupportedException();
		}

		protected abstract void ActivateRelay(SerialClient client, TimeSpan duration);

		protected override void Start(bool reconnect)
		{
			// Nothing to do
		}

		protected override void Process()
		{
			// Log received buffer
			if (logger.IsVerboseEnabled())
			{
				logger.Warn("<< " + buffer.ToHexString(string.Empty, " "));
			}

			// Clear received buffer
			buffer.Clear();
		}

		public class DTR : SerialRelayDevice
		{
			private readonly bool inverse;

			public DTR(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, SerialClient client, long id, string name, int requestTimeout, bool inverse, TimeSpan relaisTime) :
				base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, relaisTime)
			{
				this.inverse = inverse;
			}

			protected override void ActivateRelay(SerialClient client, TimeSpan duration)
			{
				try
				{
					if (logger.IsVerboseEnabled())
					{
						logger.VerboseFormat(">> [DTR Pulse {0}ms]", (int)duration.TotalMilliseconds);
					}
					// With inverse false, the line is true during the pulse and false afterward;
					// with inverse true, it is false, then true.
					client.DtrEnable = On(inverse);
					Thread.Sleep(duration);

				}
				finally
				{
					// finally restores the idle level even if the sleep is interrupted.
					client.DtrEnable = Off(inverse);
				}
			}
		}

		public class RTS : SerialRelayDevice
		{
			private readonly bool inverse;

			public RTS(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, SerialClient client, long id, string name, int requestTimeout, bool inverse, TimeSpan relaisTime) :
				base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout, relaisTime)
			{
				this.inverse = inverse;
			}

			protected override void ActivateRelay(SerialClient client, TimeSpan duration)
			{
				try
				{
					if (logger.IsVerboseEnabled())
					{
						logger.VerboseFormat(">> [RTS Pulse {0}ms]", (int)duration.TotalMilliseconds);
					}
					client.RtsEnable = On(inverse);
					Thread.Sleep(duration);
				}
				finally
				{
					client.RtsEnable = Off(inverse);
				}
			}
		}

		/// <summary>
		/// Active level: true unless inverse is set.
		/// </summary>
		public static bool On(bool inverse)
		{
			return !inverse;
		}

		/// <summary>
		/// Idle level: equal to inverse, the opposite of On.
		/// </summary>
		public static bool Off(bool inverse)
		{
			return inverse ? true : false;
		}
	}
}
