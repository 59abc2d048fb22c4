/*
 * Builds nested configuration trees for the shower function of the TimeAxx device and passes each
 * one to Configure, returning Configure's bool result. EnableShower sends a single boolean switch.
 * ConfigureShower sets the remaining-period mode and derives an access-screen timeout from a
 * BenefitResponseDto. Both trees share the outer Configuration > Application shape built by
 * CreateApplication, and CreateGeneral and CreateTimeout supply the inner groups.
 */
using log4net;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Events;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JallaBex.Device.Manager
{
    public static partial class LORRIVEX
    {
        public static partial class DirectConnect
        {
            public partial class TimeAxx : Access, IBenefitDevice
            {
                private bool EnableShower()
                {
                    // The tree is Configuration > Application > General > enable item, and the
                    // boolean travels as the text "True" with ValueType BOOLEAN.
                    List<ConfigurationItem> list = new List<ConfigurationItem>
                    {
                        CreateGeneral(new List<ConfigurationItem>
                        {
                            new ConfigurationItem {Name = "Enable LORRIVEX Shower", MinValue = "", MaxValue = "", DefaultValue = "", ValueType = "BOOLEAN", Value = "True", IsReadOnly = false, IsGroup = false,},
                        }),
                    };
                    return Configure(CreateApplication(list));
                }

                private bool ConfigureShower(BenefitResponseDto benefit)
                {
                    // The General and Timeouts groups sit under one Application group, so a single
                    // Configure call carries both the mode and the timeout.
                    List<ConfigurationItem> list = new List<ConfigurationItem>
                    {
                        CreateGeneral(new List<ConfigurationItem>
                        {
                            new ConfigurationItem {Name = "Remaining period mode", MinLength = 0, MaxLength = 0, DefaultValue = "", ValueType = "TEXT", Value = "Cancel", IsReadOnly = false, IsGroup = false},
                        }),
                        CreateTimeout(benefit)
                    };
                    return Configure(CreateApplication(list));
                }

                private ConfigurationItem CreateApplication(List<ConfigurationItem> subItems) => new ConfigurationItem { Name = "Configuration", IsGroup = true, SubItems = new List<ConfigurationItem> { new ConfigurationItem { Name = "Application", IsGroup = true, SubItems = subItems } } };
                private ConfigurationItem CreateGeneral(List<ConfigurationItem> subItems) => new ConfigurationItem { Name = "General", IsGroup = true, SubItems = subItems };
                /// <summary>
                /// The timeout is sent as unsigned milliseconds in text form, declared in the range
                /// 0 to uint.MaxValue; for example, a 90-second benefit becomes "90000".
                /// </summary>
                private ConfigurationItem CreateTimeout(BenefitResponseDto benefit) => new ConfigurationItem { Name = "Timeouts", IsGroup = true, SubItems = new List<ConfigurationItem>
                {
                    new ConfigurationItem{Name = "Access allowed screen", MinValue = "0", MaxValue = Convert.ToString(uint.MaxValue), DefaultValue = "", ValueType = "UINTEGER", Value = Convert.ToString((uint) benefit.Duration.TotalMilliseconds), IsReadOnly = false, IsGroup = false},
                }};

                [DataContract]
                private class BenefitResponseDto
                {
                    /// <summary>
                    /// Holds whole seconds exactly as received under the JSON name "duration"; the
                    /// Duration property converts to and from it.
                    /// </summary>
                    [DataMember(Name = "duration")]
                    private int duration;
                    [DataMember(Name = "price")]
                    public decimal Price { get; set; }
                    /// <summary>
                    /// The setter truncates to whole seconds, so 1.7 s is stored as 1.
                    /// </summary>
                    public TimeSpan Duration { get { return TimeSpan.FromSeconds(duration); } set { duration = (int) value.TotalSeconds; } }
                }
            }
        }
    }
}
