/*
 * Fills a server drop-down from the INI file at Rithmic.SysListPath and passes the password
 * through to the pswd box. Each section with a Name value becomes an item holding the section id,
 * the first Name value and a flag for a non-blank MdCnnctPtAggr value. If anything in loading or
 * reading throws, the drop-down is disabled instead. Two handlers uncheck a checkbox once it is
 * disabled and open the about popup.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
    sealed partial class ConfigControl : UserControl
    {
        struct ServerItem
        {
            public string Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// True only when the section's first MdCnnctPtAggr value exists and is not blank or
            /// whitespace.
            /// </summary>
            public bool AggrExists { get; set; }
        }
        
        public string Password
        {
            get { return pswd.Password; }
            set { pswd.Password = value; }
        }
        
        public ConfigControl()
        {
            InitializeComponent();
            
            try
            {
                IniFile cfg = new IniFile();
                
                cfg.Load(Rithmic.SysListPath);
                
                List<ServerItem> SI = new List<ServerItem>(cfg.Sections.Count - 1);

                foreach (var s in cfg.Sections)
                {
                    var name = cfg[s, "Name"];
                    var aggr = cfg[s, "MdCnnctPtAggr"];
                    // Sections with no Name value are left out, so they never appear in the list.
                    if (name != null && name.Count > 0)
                    {
                        SI.Add(
                            new ServerItem
                            {
                                Id = s,
                                Name = name[0],
                                AggrExists = aggr != null && aggr.Count > 0 && !string.IsNullOrWhiteSpace(aggr[0])
                            });
                    }
                }

                system.ItemsSource = SI;
            }
            catch
            {
                // Any failure leaves the drop-down disabled, so a missing or unreadable file does
                // not throw out of the constructor.
                system.IsEnabled = false;
            }
        }
        
        void AggrQuotesIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var cb = sender as CheckBox;
            // A box that becomes disabled is forced unchecked, so a disabled option never stays
            // on; re-enabling does not restore the old check.
            if (cb != null && !cb.IsEnabled)
                cb.IsChecked = false;
        }
        
        void ShowAbout(object sender, RoutedEventArgs e)
        {
            about.IsOpen = true;
        }
    }
}
