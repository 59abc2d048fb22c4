/*
 * Builds the Vending6100 configuration as a tree of ConfigurationItem groups and passes it to
 * Configure when Initialize is called. The root "Configuration" group holds an "Application" group
 * with two children. The first is a cashless-device group built from the region, the culture's
 * currency digits and the online-price flag. The second is a "Timeouts" group built from the idle
 * timeout given to the constructor. Every leaf carries its value, bounds and default as strings
 * together with a type tag, and Initialize returns whatever Configure reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Events;
using JallaBex.Rest;
using JallaBex.Support;
using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.FL;
using static JallaBex.Device.Manager.LORRIVEX.DirectConnect.Vending;

namespace JallaBex.Device.Manager {
  public static partial class LORRIVEX {
    public static partial class DirectConnect {
      public class Vending6100 : Vending, IInitializingDevice {
        /// <summary>
        /// Read only by CreateTimeouts, which turns it into whole milliseconds.
        /// </summary>
        private readonly TimeSpan idleTimeout;

        public Vending6100(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, CultureInfo language, RegionInfo region, int requestTimeout, string address, uint port, bool useCredits, decimal? creditLimit, bool useOnlinePrice, bool isRevalueAllowed, TimeSpan idleTimeout)
          : base(deviceManagerService, settingsService, eventBroker, id, name, language, region, requestTimeout, address, port, useCredits, creditLimit, useOnlinePrice, isRevalueAllowed) {
          this.idleTimeout = idleTimeout;
        }

        public bool Initialize(Command command) {
          // The SubItems lists are handed over in the order written, so the cashless-device group
          // comes before the timeouts.
          return Configure(
            new ConfigurationItem {
              Name = "Configuration",
              IsGroup = true,
              SubItems = new List<ConfigurationItem>() {
                new ConfigurationItem {
                  Name = "Application",
                  IsGroup = true,
                  SubItems = new List<ConfigurationItem>() {
                    CreateDevice("Cashless Device"),
                    CreateTimeouts()
                  }
                }
              }
            }
          );
        }

        private ConfigurationItem CreateDevice(string deviceName) {
          // Fixed to false, so the "Verify age" item is always sent as "False"; Convert.ToString
          // on a bool yields "True" or "False".
          var priceDisplayOnly = false;
          // Both are numeric ISO codes taken from the region; the country code is later padded by
          // "D4", so 40 becomes "0040".
          var numericCountryCode = region.GetNumericISOCountryCode();
          var numericCurrencyCode = region.GetNumericISOCurrencyCode();
          // Taken from the culture's currency format, for example 2 for a culture that shows
          // cents.
          var decimalPlaces = language.NumberFormat.CurrencyDecimalDigits;
          return new ConfigurationItem {
            Name = deviceName,
            IsGroup = true,
            SubItems = new List<ConfigurationItem>() {
              new ConfigurationItem {
                Name = "Default currency code",
                MinValue = "0",
                MaxValue = "999",
                DefaultValue = "",
                ValueType = "UINTEGER",
                Value = Convert.ToString(numericCurrencyCode),
                IsReadOnly = false,
                IsGroup = false,
              },
              new ConfigurationItem {
                Name = "Country code",
                MinValue = "0",
                MaxValue = "2",
                DefaultValue = "",
                ValueType = "HEXTEXT",
                Value = numericCountryCode.ToString("D4"),
                IsReadOnly = false,
                IsGroup = false,
              },
              new ConfigurationItem {
                Name = "Decimal places",
                MinValue = "0",
                MaxValue = "255",
                DefaultValue = "",
                ValueType = "UINTEGER",
                Value = Convert.ToString(decimalPlaces),
                IsReadOnly = false,
                IsGroup = false,
              },
              new ConfigurationItem {
                Name = "Online request",
                MinValue = "",
                MaxValue = "",
                DefaultValue = "",
                ValueType = "BOOLEAN",
                Value = Convert.ToString(useOnlinePrice),
                IsReadOnly = false,
                IsGroup = false,
              },
              new ConfigurationItem {
                Name = "Verify age",
                MinValue = "",
                MaxValue = "",
                DefaultValue = "",
                ValueType = "BOOLEAN",
                Value = Convert.ToString(priceDisplayOnly),
                IsReadOnly = false,
                IsGroup = false,
              }
            }
          };
        }

        private ConfigurationItem CreateTimeouts() {
          return new ConfigurationItem {
            Name = "Timeouts",
            IsGroup = true,
            SubItems = new List<ConfigurationItem>() {
              new ConfigurationItem {
                Name = "Idle timeout",
                MinValue = "0",
                MaxValue = Convert.ToString(UInt32.MaxValue),
                DefaultValue = "",
                ValueType = "UINTEGER",
                Value = Convert.ToString((uint)idleTimeout.TotalMilliseconds),
                IsReadOnly = false,
                IsGroup = false,
              }
            }
          };
        }
      }
    }
  }
}
