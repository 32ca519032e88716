/*
 * Shows one amplifier module's option settings on a WPF page and sends the user's edits back to
 * the device. _update_UI_version2 reads each setting through APDev.GetValue and shows or collapses
 * that setting's panel according to a paired capability flag. It loads the control's value only
 * when no receive or transmit is pending for that setting. The control event handlers work the
 * other way: each converts a slider, checkbox or combo box value and passes it to APDev.SetValue.
 * UpdatingValues is held true for the whole refresh, so the handlers ignore the events raised by
 * the refresh's own assignments; refreshes from outside are queued onto the page's dispatcher
 * thread through Dispatch_USB_updateUI.
 */
using System;
using System.Windows.Controls;

using AmpPRODev;

namespace AmpPRO.ConfigurePages
{
    public partial class AP4_Options_Page : UserControl
    {
        /// <summary>
        /// Device model passed in by the caller; every read and write of a setting goes through it.
        /// It stays null until the constructor assigns it, which is why each event handler checks
        /// for null. Both refresh methods dereference it without that check, so the page needs a
        /// non-null device before any refresh runs.
        /// </summary>
        AmpPRODev.AmpPRODevice APDev = null;

        /// <summary>
        /// True only while a refresh method is writing device values into controls. Assignments
        /// such as Slider.Value raise their change events synchronously on the same thread. The
        /// handlers see this flag and return instead of sending the value straight back to the
        /// device. Both refresh methods clear it on their early return and again at their end.
        /// </summary>
        private bool UpdatingValues = false;

        /// <summary>
        /// Display text for the equalizer frequency combo boxes. Each string is the item added to a
        /// box and also the key matched when a selection is read back. SetupFreqComboBox,
        /// SelectCurrentIndexFreqComboBox and GetFreqFromComboBoxSelection agree with each other
        /// only because all three use these same constants.
        /// </summary>
        private const string FREQ_NONE = "None";
        private const string FREQ_60HZ = "60HZ";
        private const string FREQ_80HZ = "80HZ";
        private const string FREQ_100HZ = "100HZ";
        private const string FREQ_120HZ = "120HZ";
        private const string FREQ_500HZ = "500HZ";
        private const string FREQ_1KHZ = "1KHZ";
        private const string FREQ_1_5KHZ = "1.5KHZ";
        private const string FREQ_2_5KHZ = "2.5KHZ";
        private const string FREQ_7_5KHZ = "7.5KHZ";
        private const string FREQ_10KHZ = "10KHZ";
        private const string FREQ_12_5KHZ = "12.5KHZ";
        private const string FREQ_15KHZ = "15KHZ";

        /// <summary>
        /// Display text for the Q factor combo boxes, used the same three ways: as the item added,
        /// as the IndexOf search key, and as the case label when a selection is turned back into an
        /// EqQFactor.
        /// </summary>
        private const string Q_INVALID = "Invalid";
        private const string Q_0_50 = "0.50";
        private const string Q_0_75 = "0.75";
        private const string Q_1_00 = "1.00";
        private const string Q_1_25 = "1.25";
        private const string Q_1_50 = "1.50";
        private const string Q_2_00 = "2.00";

        public AP4_Options_Page(AmpPRODevice devRef)
        {
            // Controls are created here, before APDev is assigned. Any change event raised while
            // they load finds APDev null, and the handlers return.
            InitializeComponent();

            this.APDev = devRef;

            // Fills the page from the device straight away, on the thread that constructs the
            // page, so no dispatcher hop is used for this first refresh.
            UpdateUI_UserAction();
        }

        /// <summary>
        /// Refresh entry point for device-side updates, which may arrive on a thread other than the
        /// page's.
        /// </summary>
        public void Dispatch_USB_updateUI(AmpPRODevice.APModules mod, byte updateType)
        {
            // BeginInvoke queues the refresh on the page's dispatcher and returns without waiting.
            // Controls are therefore only touched on their owning thread. Calls queued at the same
            // priority run one after another, each doing a full refresh.
            this.Dispatcher.BeginInvoke(new Action(() => { _update_UI_version2(updateType); }));
        }

        /// <summary>
        /// Update kinds as byte codes. USB_DATA_MSG (1) is also added to each setting's enum value
        /// to form the index that every handler below gives to SetValue.
        /// </summary>
        enum USB_event_Type
        {
            USB_CONNECTION_SYSTEM_EVENT = 0x00,
            USB_DATA_MSG = 0x01
        }

        /// <summary>
        /// A refresh requested by the page itself, passed as a USB_DATA_MSG.
        /// </summary>
        public void UpdateUI_UserAction()
        {
            _update_UI_version2((byte)USB_event_Type.USB_DATA_MSG);
        }

        /// <summary>
        /// Full refresh of the page from the device's current values. Every section uses the same
        /// pattern: a capability flag read from the device decides whether the section's panel is
        /// shown, and the value is loaded only while Get_Rx_PendingState and Get_Tx_PendingState
        /// are both false for that setting. Sections run top to bottom. The output chime volume and
        /// audio overlay sections read the visibility and check state that earlier sections have
        /// just set, so the order of the sections matters.
        /// </summary>
        private void _update_UI_version2(byte updateType)
        {
            AmpPRODevice.APModules mod = AmpPRODevice.APModules.AP4OptionsMod;

            // Set before any control is touched, so every change event raised below is ignored by
            // the handlers.
            UpdatingValues = true;

            // If the module is unavailable, nothing on the page changes. The flag is cleared
            // before returning so that later user edits are not swallowed.
            if (!APDev.isModuleAvailable(mod))
            {
                UpdatingValues = false;
                return;
            }

            //
            // 'Enable Min Volume' and 'Min Volume' settings
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.MIN_VOL_ENABLED)))
            {
                // MIN_VOL_ENABLED only decides whether the panel exists; the pending check on
                // MIN_VOL decides whether it is reloaded. While a transfer is pending, this branch
                // neither shows nor collapses the panel, so it keeps its earlier visibility and
                // the control keeps its current value.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.MIN_VOL)))
                     && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.MIN_VOL))))
                {
                    //Update the minimum volume GUI Settings.
                    byte tmpVal = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.MIN_VOL));

                    // Slider values are in terms of Volume
                    Sld_MinVolPercent.Minimum = -20;
                    Sld_MinVolPercent.Maximum = 20;

                    // Calculate the slider volume value.
                    double sliderMinVol_double = tmpVal;
                    // Maps the device byte onto the -20..20 slider as value * 0.4 - 20: 0 gives
                    // -20, 50 gives 0 and 100 gives 20. The range is set before Value so the new
                    // value is not coerced against older bounds. A byte above 100 would give more
                    // than 20, and WPF coerces the slider to its Maximum.
                    // SliderMinVolPercent_ValueChanged applies the inverse.
                    sliderMinVol_double = sliderMinVol_double * (40 / 100.0);
                    sliderMinVol_double -= 20;
                    Sld_MinVolPercent.Value = sliderMinVol_double;   // slider value is set (may cause event to sent)


                    // Set visibilities and enabled states of the UI controls
                    DP_MinVol.Visibility = System.Windows.Visibility.Visible;
                    DP_MinVol.IsEnabled = true;
                }
            }
            else
            {
                // Capability flag false: the panel is removed from the layout whatever the pending
                // state is, and its control is not updated.
                DP_MinVol.Visibility = System.Windows.Visibility.Collapsed;
            }

            //
            // 'Enable Center Channel Volume' and 'Center Channel Volume' settings
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.CENTER_CH_VOL_ENABLED)))
            {
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.CENTER_CH_VOL)))
                     && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.CENTER_CH_VOL))))
                {
                    // The byte is used as the slider value with no scaling. This method never sets
                    // this slider's range, so the slider keeps whatever bounds it already has, and
                    // a byte outside them is coerced to the nearest bound.
                    byte sliderCenterChVol_tb = (byte)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.CENTER_CH_VOL));
                    Sld_CenterChVol.Value = sliderCenterChVol_tb;

                    DP_Center_CH.Visibility = System.Windows.Visibility.Visible;
                    DP_Center_CH.IsEnabled = true;
                }
            }
            else
            {
                DP_Center_CH.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Enable chimes' checkbox setting
            // (only for using centralized chimes)
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.chimes_enabled)))
            {
                // The Chimes, FrontChimes and RearChimes sections follow the same pattern. The
                // Output Chimes Volume section below reads their panel visibility and check state,
                // so these sections must stay above it.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.chimes))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.chimes))))
                {
                    // Set the UI state of the Enable Chimes check box setting.
                    ChkB_Chimes.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.chimes));

                    // Set visibilities and enabled states of the UI controls
                    DP_Chime.Visibility = System.Windows.Visibility.Visible;
                    DP_Chime.IsEnabled = true;
                }
            }
            else
            {
                // Set visibilities and enabled states of the UI controls
                DP_Chime.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Enable Front Chimes' checkbox setting
            // (only for using Individual channels chimes)
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.Front_Chimes_En)))
            {
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.Front_Chimes))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.Front_Chimes))))
                {
                    // Set the UI state of the Enable Chimes check box setting.
                    ChkB_FrontChimes.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.Front_Chimes));

                    // Set visibilities and enabled states of the UI controls
                    DP_FrontChimes.Visibility = System.Windows.Visibility.Visible;
                    DP_FrontChimes.IsEnabled = true;
                }
            }
            else
            {
                // Set visibilities and enabled states of the UI controls
                DP_FrontChimes.Visibility = System.Windows.Visibility.Collapsed;
            }

            //
            // 'Enable Rear Chimes' checkbox setting
            // (only for using Individual channels chimes)
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.Rear_Chimes_En)))
            {
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.Rear_Chimes))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.Rear_Chimes))))
                {
                    // Set the UI state of the Enable Chimes check box setting.
                    ChkB_RearChimes.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.Rear_Chimes));

                    // Set visibilities and enabled states of the UI controls
                    DP_RearChimes.Visibility = System.Windows.Visibility.Visible;
                    DP_RearChimes.IsEnabled = true;
                }
            }
            else
            {
                // Set visibilities and enabled states of the UI controls
                DP_RearChimes.Visibility = System.Windows.Visibility.Collapsed;
            }

            //
            // 'Output Chimes Volume' slider setting
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_chimes_vol_enabled)))
            {
                // The enabled state chosen below depends on the three chime panels as this refresh
                // left them. If one of those chime settings was pending, its panel keeps the state
                // from an earlier refresh or from the user.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.output_chimes_vol)))
                     && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.output_chimes_vol))))
                {
                    // Set the visibility of the Output Chime Volume (Chimes, FrontChimes, RearChimes all feed into the Output Chimes Est Volume control)
                    if ((DP_Chime.Visibility == System.Windows.Visibility.Visible && ChkB_Chimes.IsChecked == true)
                        || (DP_FrontChimes.Visibility == System.Windows.Visibility.Visible && ChkB_FrontChimes.IsChecked == true)
                        || (DP_RearChimes.Visibility == System.Windows.Visibility.Visible && ChkB_RearChimes.IsChecked == true))
                    {
                        // At least one shown chime option is checked, so the volume slider is
                        // loaded and can be used. IsChecked is a bool?, and comparing it with true
                        // treats an unset (null) state as unchecked.
                        Sld_ChimeVolPercent.Minimum = 0.0;
                        Sld_ChimeVolPercent.Maximum = 100.0;
                        Sld_ChimeVolPercent.Value = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_chimes_vol));

                        // Set visibilities and enabled states of the UI controls
                        DP_ChimeVol.IsEnabled = true;
                    }
                    else if (DP_Chime.Visibility == System.Windows.Visibility.Collapsed
                        && DP_FrontChimes.Visibility == System.Windows.Visibility.Collapsed
                        && DP_RearChimes.Visibility == System.Windows.Visibility.Collapsed)
                    {
                        // All three chime panels are collapsed, so no chime option exists for the
                        // volume to depend on, and the slider stays usable.
                        Sld_ChimeVolPercent.Minimum = 0.0;
                        Sld_ChimeVolPercent.Maximum = 100.0;
                        Sld_ChimeVolPercent.Value = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_chimes_vol));

                        // Set visibilities and enabled states of the UI controls
                        DP_ChimeVol.IsEnabled = true;
                    }
                    else
                    {
                        // At least one chime panel is shown but none is checked. The device value
                        // is still loaded so the slider displays it, but the panel is disabled so
                        // it can't be changed.
                        Sld_ChimeVolPercent.Minimum = 0.0;
                        Sld_ChimeVolPercent.Maximum = 100.0;
                        Sld_ChimeVolPercent.Value = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_chimes_vol));

                        // Set visibilities and enabled states of the UI controls
                        DP_ChimeVol.IsEnabled = false;
                    }

                    // Set visibilities and enabled states of the UI controls
                    DP_ChimeVol.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                DP_ChimeVol.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Enable Voice Retention' checkbox setting
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.voice_retain_enabled)))
            {
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.voice_retain))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.voice_retain))))
                {
                    // Must run before the Audio Overlay section, which reads this check box and
                    // its panel's visibility.
                    ChkB_VoiceRetention.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.voice_retain));

                    // Set visibilities and enabled states of the UI controls
                    DP_VoiceRetention.Visibility = System.Windows.Visibility.Visible;
                    DP_VoiceRetention.IsEnabled = true;
                }
            }
            else
            {
                DP_VoiceRetention.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Audio Overlay' slider setting
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.audio_overlay_vol_enabled)))
            {
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.audio_overlay_vol))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.audio_overlay_vol))))
                {
                    // Overlay volume can be edited only while voice retention is both shown and
                    // checked; a null IsChecked counts as unchecked.
                    if ((DP_VoiceRetention.Visibility == System.Windows.Visibility.Visible) && (ChkB_VoiceRetention.IsChecked == true))
                    {
                        Sld_AudioOverlayPercent.Minimum = 0.0;
                        Sld_AudioOverlayPercent.Maximum = 100.0;
                        Sld_AudioOverlayPercent.Value = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.audio_overlay_vol));

                        DP_AudioOverlay.IsEnabled = true;
                    }
                    else
                    {
                        // Unlike the disabled case for the chime volume, the slider is not
                        // reloaded here, so it keeps whatever value it last held.
                        DP_AudioOverlay.IsEnabled = false;
                    }

                    // Set visibilities and enabled states of the UI controls
                    DP_AudioOverlay.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                DP_AudioOverlay.Visibility = System.Windows.Visibility.Collapsed;
            }

            //
            // 3B EQ settings - bass freq, bass Q, mid freq, mid Q, treb freq, treb Q, en/dis EQ
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND))) // 3-band parametric
            {
                // Three EQ layouts are tried in order: 3-band, then 2-band, then 1-band. The first
                // capability flag that is true wins, and if none is true the whole EQ stack is
                // collapsed. Each layout is gated only on the pending state of EQ_3BAND_EN, not on
                // the individual frequency and Q settings.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN)))
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN)))) //make sure the checkbox will be updated
                {
                    // Replace any required combobox items
                    SetupFreqComboBox(CB_BassFreq, (AP4Options.EqFreq[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_FREQS_BASS)));
                    SetupFreqComboBox(CB_MidFreq, (AP4Options.EqFreq[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_FREQS_MID)));
                    SetupFreqComboBox(CB_TrebFreq, (AP4Options.EqFreq[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_FREQS_TREB)));
                    SetupQComboBox(CB_BassQ, (AP4Options.EqQFactor[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_Q_BASS)));
                    SetupQComboBox(CB_MidQ, (AP4Options.EqQFactor[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_Q_MID)));
                    SetupQComboBox(CB_TrebQ, (AP4Options.EqQFactor[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_Q_TREB)));

                    // Setup UI items values with what the device reports
                    ChkB_3BEQEnable.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN));

                    // Set visibilities and enabled states of the UI controls
                    DP_3BEQEnable.Visibility = System.Windows.Visibility.Visible;
                    DP_BassFreq.Visibility = System.Windows.Visibility.Visible;
                    DP_BassQ.Visibility = System.Windows.Visibility.Visible;
                    DP_MidFreq.Visibility = System.Windows.Visibility.Visible;
                    DP_MidQ.Visibility = System.Windows.Visibility.Visible;
                    DP_TrebFreq.Visibility = System.Windows.Visibility.Visible;
                    DP_TrebQ.Visibility = System.Windows.Visibility.Visible;
                    DP_3BEQEnable.IsEnabled = true;
                    // IsChecked was just assigned from a bool, so these (bool) casts see a
                    // non-null value. The combo boxes follow the check box: with EQ turned off
                    // they stay visible but can't be changed.
                    CB_BassFreq.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_BassQ.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_MidFreq.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_MidQ.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_TrebFreq.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_TrebQ.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;

                    // Select the current item in the ComboBox
                    if ((bool)ChkB_3BEQEnable.IsChecked)
                    {
                        // A selection is made only while EQ is enabled. Otherwise each box keeps
                        // only the items just rebuilt by SetupFreqComboBox or SetupQComboBox.
                        // Their Items.Clear() leaves nothing selected, so a disabled EQ shows
                        // boxes with no current choice.
                        SelectCurrentIndexFreqComboBox(CB_BassFreq, (AP4Options.EqFreq)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_F))));
                        SelectCurrentIndexFreqComboBox(CB_MidFreq, (AP4Options.EqFreq)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_MID_F))));
                        SelectCurrentIndexFreqComboBox(CB_TrebFreq, (AP4Options.EqFreq)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_TREB_F))));

                        SelectCurrentIndexQComboBox(CB_BassQ, (AP4Options.EqQFactor)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_Q))));
                        SelectCurrentIndexQComboBox(CB_MidQ, (AP4Options.EqQFactor)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_MID_Q))));
                        SelectCurrentIndexQComboBox(CB_TrebQ, (AP4Options.EqQFactor)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_TREB_Q))));
                    }

                    // The EQ stack becomes visible in any of the three layouts; only the final
                    // else of this chain collapses it.
                    SP_EqSettings.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_2BAND_BASSTREB))) // 2-band parametric - bass, treb
            {
                // 2-band layout: bass and treble only. The mid combo boxes are not rebuilt and
                // their enabled state is not changed; only their rows are hidden.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN)))
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN)))) //make sure the checkbox will be updated
                {
                    // Replace any required combobox items
                    SetupFreqComboBox(CB_BassFreq, (AP4Options.EqFreq[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_FREQS_BASS)));
                    SetupFreqComboBox(CB_TrebFreq, (AP4Options.EqFreq[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_FREQS_TREB)));
                    SetupQComboBox(CB_BassQ, (AP4Options.EqQFactor[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_Q_BASS)));
                    SetupQComboBox(CB_TrebQ, (AP4Options.EqQFactor[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_Q_TREB)));

                    // Setup UI items values with what the device reports
                    ChkB_3BEQEnable.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN));

                    // Set visibilities and enabled states of the UI controls
                    DP_3BEQEnable.Visibility = System.Windows.Visibility.Visible;
                    DP_BassFreq.Visibility = System.Windows.Visibility.Visible;
                    DP_BassQ.Visibility = System.Windows.Visibility.Visible;
                    // Hidden, unlike Collapsed, still reserves the rows' space in the layout.
                    DP_MidFreq.Visibility = System.Windows.Visibility.Hidden;
                    DP_MidQ.Visibility = System.Windows.Visibility.Hidden;
                    DP_TrebFreq.Visibility = System.Windows.Visibility.Visible;
                    DP_TrebQ.Visibility = System.Windows.Visibility.Visible;
                    DP_3BEQEnable.IsEnabled = true;
                    CB_BassFreq.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_BassQ.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_TrebFreq.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_TrebQ.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;

                    // Select the current item in the ComboBox
                    if ((bool)ChkB_3BEQEnable.IsChecked)
                    {
                        SelectCurrentIndexFreqComboBox(CB_BassFreq, (AP4Options.EqFreq)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_F))));
                        SelectCurrentIndexFreqComboBox(CB_TrebFreq, (AP4Options.EqFreq)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_TREB_F))));

                        SelectCurrentIndexQComboBox(CB_BassQ, (AP4Options.EqQFactor)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_Q))));
                        SelectCurrentIndexQComboBox(CB_TrebQ, (AP4Options.EqQFactor)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_TREB_Q))));
                    }

                    SP_EqSettings.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_1BAND_BASS))) // 1-band parametric - bass
            {
                // 1-band layout: bass only, with the mid and treble rows hidden and their combo
                // boxes left untouched.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN)))) //make sure the checkbox will be updated
                {
                    // Replace any required combobox items
                    SetupFreqComboBox(CB_BassFreq, (AP4Options.EqFreq[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_FREQS_BASS)));
                    SetupQComboBox(CB_BassQ, (AP4Options.EqQFactor[])APDev.GetValue(AmpPRODevice.APModules.AP4OptionsMod, (int)(AmpPRODevice.AP4_Options_value_enum.EQ_AVAIL_Q_BASS)));

                    // Setup UI items values with what the device reports
                    ChkB_3BEQEnable.IsChecked = (bool)APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN));

                    // Set visibilities and enabled states of the UI controls
                    DP_3BEQEnable.Visibility = System.Windows.Visibility.Visible;
                    DP_BassFreq.Visibility = System.Windows.Visibility.Visible;
                    DP_BassQ.Visibility = System.Windows.Visibility.Visible;
                    DP_MidFreq.Visibility = System.Windows.Visibility.Hidden;
                    DP_MidQ.Visibility = System.Windows.Visibility.Hidden;
                    // The treble rows, visible in the 2-band layout, are hidden here too, so
                    // switching layouts between refreshes hides any band that is no longer
                    // offered.
                    DP_TrebFreq.Visibility = System.Windows.Visibility.Hidden;
                    DP_TrebQ.Visibility = System.Windows.Visibility.Hidden;
                    DP_3BEQEnable.IsEnabled = true;
                    CB_BassFreq.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;
                    CB_BassQ.IsEnabled = (bool)ChkB_3BEQEnable.IsChecked;

                    // Select the current item in the ComboBox
                    if ((bool)ChkB_3BEQEnable.IsChecked)
                    {
                        SelectCurrentIndexFreqComboBox(CB_BassFreq, (AP4Options.EqFreq)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_F))));
                        SelectCurrentIndexQComboBox(CB_BassQ, (AP4Options.EqQFactor)(APDev.GetValue(mod, (byte)(AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_Q))));
                    }

                    SP_EqSettings.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                // No EQ capability flag is set, so the whole EQ stack is removed regardless of any
                // pending state.
                SP_EqSettings.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Adjust Handsfree volume' setting
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.handsfree_vol_enabled)))
            {
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.handsfree_vol))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.handsfree_vol))))
                {
                    // Update the handsfree volume GUI settings.
                    byte tmpVal = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.handsfree_vol));

                    // Slider values are in terms of Volume
                    Sld_HandsFreeAdjustPercent.Minimum = -20;
                    Sld_HandsFreeAdjustPercent.Maximum = 0;

                    // Calculate the slider volume value.
                    double HandsfreeAdj_double = tmpVal;
                    // Maps the device byte onto the -20..0 slider as value * 0.2 - 20: 0 gives
                    // -20, 50 gives -10 and 100 gives 0. Bytes above 100 give positive results,
                    // which WPF coerces to the Maximum of 0.
                    // SliderHandsfreeVolumeAdjust_ValueChanged reverses this.
                    HandsfreeAdj_double = HandsfreeAdj_double * (20 / 100.0);
                    HandsfreeAdj_double -= 20;

                    Sld_HandsFreeAdjustPercent.Value = HandsfreeAdj_double;   // slider value is set (may cause event to send)


                    DP_Handsfree.IsEnabled = true;
                    DP_Handsfree.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                DP_Handsfree.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Adjust Front Chime volume' setting
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_chimes_adj_enabled)))
            {
                // Visibility is driven by output_chimes_adj_enabled, while the value and the
                // pending checks use output_front_chimes_vol.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.output_front_chimes_vol))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.output_front_chimes_vol))))
                {
                    // Update the front chime volume GUI settings.
                    byte tmpVal = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_front_chimes_vol));

                    // Slider values are in terms of Volume
                    Sld_FrontChimeAdjustPercent.Minimum = 0;
                    Sld_FrontChimeAdjustPercent.Maximum = 100;
                    // Used unscaled on a 0..100 slider; a byte above 100 is coerced to 100.
                    Sld_FrontChimeAdjustPercent.Value = tmpVal;   // slider value is set (may cause event to send)


                    DP_FrontChimeVolume.IsEnabled = true;
                    DP_FrontChimeVolume.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                DP_FrontChimeVolume.Visibility = System.Windows.Visibility.Collapsed;
            }


            //
            // 'Adjust Rear Chime volume' setting
            //
            if ((bool)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_rear_chimes_vol_enabled)))
            {
                // Same as the front chime section, for the rear channel, with its own capability
                // flag and value.
                if ((!(APDev.Get_Rx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.output_rear_chimes_vol))) 
                    && (!(APDev.Get_Tx_PendingState(mod, (byte)AmpPRODevice.AP4_Options_value_enum.output_rear_chimes_vol))))
                {
                    // Update the rear chime volume GUI settings.
                    byte tmpVal = (byte)APDev.GetValue(mod, (int)(AmpPRODevice.AP4_Options_value_enum.output_rear_chimes_vol));

                    // Slider values are in terms of Volume
                    Sld_RearChimeAdjustPercent.Minimum = 0;
                    Sld_RearChimeAdjustPercent.Maximum = 100;
                    Sld_RearChimeAdjustPercent.Value = tmpVal;   // slider value is set (may cause event to send)


                    DP_RearChimeVolume.IsEnabled = true;
                    DP_RearChimeVolume.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                DP_RearChimeVolume.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Cleared only after the last control write. From here on, control events are treated
            // as user edits.
            UpdatingValues = false;
        }

        private void SliderMinVolPercent_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Every handler below starts with this same guard, so events raised during a refresh,
            // or before APDev is assigned, send nothing to the device.
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            Slider tmpSlider = (Slider)sender;

            // Inverse of the refresh mapping: the offset from Minimum is scaled to 0..100 over the
            // slider's span. With the -20..20 range the factor is 100 / 40 = 2.5, so 0 gives 50. A
            // value of 7.3 gives 27.3 * 2.5 = 68.25, which the byte cast truncates to 68. Reading
            // 68 back shows 7.2, so a round trip can move the slider slightly.
            double currVal = (e.NewValue - tmpSlider.Minimum);
            double maxVal = (tmpSlider.Maximum - tmpSlider.Minimum);
            byte sliderVol_byte = (byte)(currVal * (100.0 / maxVal));

            // The index is the MIN_VOL enum value plus USB_DATA_MSG (1). Every handler on this
            // page builds its SetValue index the same way.
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.MIN_VOL + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }

        private void SliderCenterChannelVolPercentage_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            // The slider value is sent as it is. The byte cast drops any fractional part, so 42.9
            // is sent as 42.
            byte sliderVol_byte = (byte)(e.NewValue);
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.CENTER_CH_VOL + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }

        private void SliderChimeVolPercent_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            // Same unscaled conversion as the center channel handler. The device expects the
            // 0..100 value that the refresh loads into this slider.
            byte sliderVol_byte = (byte)(e.NewValue);
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.output_chimes_vol + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }

        private void SliderAudioOverlayPercent_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            // Sent unscaled, like the other 0..100 sliders. The refresh only loads this slider
            // while voice retention is checked.
            byte sliderVol_byte = (byte)(e.NewValue);
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.audio_overlay_vol + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }

        private void SliderHandsfreeVolumeAdjust_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            Slider tmpSlider = (Slider)sender;
            double currVal = (e.NewValue - tmpSlider.Minimum);
            double maxVal = (tmpSlider.Maximum - tmpSlider.Minimum);
            // With the -20..0 range the span is 20 and the factor is 100 / 20 = 5. So -10 gives 10
            // * 5 = 50, and -20 gives 0, which matches the refresh mapping in reverse.
            byte sliderVol_byte = (byte)(currVal * (100.0 / maxVal));

            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.handsfree_vol + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }

        private void SliderFrontChimeVolumeAdjust_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            // Unscaled 0..100 value, which the refresh reads back from output_front_chimes_vol.
            byte sliderVol_byte = (byte)(e.NewValue);
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.output_front_chimes_vol + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }

        private void SliderRearChimeVolumeAdjust_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            // Unscaled 0..100 value, which the refresh reads back from output_rear_chimes_vol.
            byte sliderVol_byte = (byte)(e.NewValue);
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.output_rear_chimes_vol + (byte)USB_event_Type.USB_DATA_MSG), sliderVol_byte);
        }


        private void ChkB_FrontChimes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Click is raised by user interaction, not when the refresh assigns IsChecked. This
            // handler therefore reacts only to clicks; the guard still covers a missing device.
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            CheckBox tmpChkBox = (CheckBox)sender;
            // IsChecked is a bool? and is passed to SetValue boxed as it is.
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.Front_Chimes + (byte)USB_event_Type.USB_DATA_MSG), tmpChkBox.IsChecked);
        }

        private void ChkB_RearChimes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            CheckBox tmpChkBox = (CheckBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.Rear_Chimes + (byte)USB_event_Type.USB_DATA_MSG), tmpChkBox.IsChecked);
        }

        private void ChkB_VoiceRetention_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            CheckBox tmpChkBox = (CheckBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.voice_retain + (byte)USB_event_Type.USB_DATA_MSG), tmpChkBox.IsChecked);
        }

        private void ChkB_Chimes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            CheckBox tmpChkBox = (CheckBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.chimes + (byte)USB_event_Type.USB_DATA_MSG), tmpChkBox.IsChecked);
        }

        private void ChkB_3BEQEnable_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            CheckBox tmpChkBox = (CheckBox)sender;
            // Only the EQ on/off setting is sent. The combo boxes' enabled state is changed only
            // when a later refresh reads the setting back.
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_EN + (byte)USB_event_Type.USB_DATA_MSG), tmpChkBox.IsChecked);
        }

        private void CB_BassFreq_DropDownClosed(object sender, EventArgs e)
        {
            // DropDownClosed fires whenever the list closes, even if the selection did not change,
            // so the current choice is sent each time.
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            ComboBox tmpComboBox = (ComboBox)sender;
            // The displayed text is turned back into an EqFreq; text that matches no constant
            // sends FREQ_NONE.
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_F + (byte)USB_event_Type.USB_DATA_MSG), GetFreqFromComboBoxSelection(tmpComboBox));
        }

        private void CB_BassQ_DropDownClosed(object sender, EventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            ComboBox tmpComboBox = (ComboBox)sender;
            // Q boxes go through GetQFromComboBoxSelection, which falls back to Q_INVALID when
            // nothing matches.
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_BASS_Q + (byte)USB_event_Type.USB_DATA_MSG), GetQFromComboBoxSelection(tmpComboBox));
        }

        private void CB_MidFreq_DropDownClosed(object sender, EventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            ComboBox tmpComboBox = (ComboBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_MID_F + (byte)USB_event_Type.USB_DATA_MSG), GetFreqFromComboBoxSelection(tmpComboBox));
        }

        private void CB_MidQ_DropDownClosed(object sender, EventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            ComboBox tmpComboBox = (ComboBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_MID_Q + (byte)USB_event_Type.USB_DATA_MSG), GetQFromComboBoxSelection(tmpComboBox));
        }

        private void CB_TrebFreq_DropDownClosed(object sender, EventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            ComboBox tmpComboBox = (ComboBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_TREB_F + (byte)USB_event_Type.USB_DATA_MSG), GetFreqFromComboBoxSelection(tmpComboBox));
        }

        private void CB_TrebQ_DropDownClosed(object sender, EventArgs e)
        {
            if ((UpdatingValues) || (APDev == null)) //if the update came from USB packet then (true) or not then (false)
            {
                return;
            }

            ComboBox tmpComboBox = (ComboBox)sender;
            APDev.SetValue(AmpPRODevice.APModules.AP4OptionsMod, (byte)((byte)AmpPRODevice.AP4_Options_value_enum.EQ_3BAND_TREB_Q + (byte)USB_event_Type.USB_DATA_MSG), GetQFromComboBoxSelection(tmpComboBox));
        }

        // Functions that will set the items in the list of freqs
        private void SetupFreqComboBox(ComboBox cb, AP4Options.EqFreq[] freqList)
        {
            // Items are rebuilt from scratch on every refresh, so the list matches the device's
            // latest available set and any earlier selection is lost. freqList must not be null,
            // because foreach over null throws. Values without a case are skipped. A repeated
            // value adds its string twice, and IndexOf later finds only the first copy.
            cb.Items.Clear();
            // Replace any required combobox items
            foreach(AP4Options.EqFreq freq in freqList)
            {
                // Each known EqFreq adds its display constant, and the order of the array becomes
                // the order of the list.
                switch (freq)
                {
                    case AP4Options.EqFreq.FREQ_NONE:
                        cb.Items.Add(FREQ_NONE);
                        break;
                    case AP4Options.EqFreq.FREQ_60HZ:
                        cb.Items.Add(FREQ_60HZ);
                        break;
                    case AP4Options.EqFreq.FREQ_80HZ:
                        cb.Items.Add(FREQ_80HZ);
                        break;
                    case AP4Options.EqFreq.FREQ_100HZ:
                        cb.Items.Add(FREQ_100HZ);
                        break;
                    case AP4Options.EqFreq.FREQ_120HZ:
                        cb.Items.Add(FREQ_120HZ);
                        break;
                    case AP4Options.EqFreq.FREQ_500HZ:
                        cb.Items.Add(FREQ_500HZ);
                        break;
                    case AP4Options.EqFreq.FREQ_1000HZ:
                        cb.Items.Add(FREQ_1KHZ);
                        break;
                    case AP4Options.EqFreq.FREQ_1500HZ:
                        cb.Items.Add(FREQ_1_5KHZ);
                        break;
                    case AP4Options.EqFreq.FREQ_2500HZ:
                        cb.Items.Add(FREQ_2_5KHZ);
                        break;
                    case AP4Options.EqFreq.FREQ_7500HZ:
                        cb.Items.Add(FREQ_7_5KHZ);
                        break;
                    case AP4Options.EqFreq.FREQ_10000HZ:
                        cb.Items.Add(FREQ_10KHZ);
                        break;
                    case AP4Options.EqFreq.FREQ_12500HZ:
                        cb.Items.Add(FREQ_12_5KHZ);
                        break;
                    case AP4Options.EqFreq.FREQ_15000HZ:
                        cb.Items.Add(FREQ_15KHZ);
                        break;
                }
            }
        }

        private void SelectCurrentIndexFreqComboBox(ComboBox cb, AP4Options.EqFreq selectValue)
        {

            // Finds the item by its display string. ItemCollection.IndexOf returns -1 when that
            // string is not in the list, which clears the selection. A value with no case leaves
            // the selection unchanged.
            switch (selectValue)
            {
                case AP4Options.EqFreq.FREQ_NONE:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_NONE);
                    break;
                case AP4Options.EqFreq.FREQ_60HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_60HZ);
                    break;
                case AP4Options.EqFreq.FREQ_80HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_80HZ);
                    break;
                case AP4Options.EqFreq.FREQ_100HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_100HZ);
                    break;
                case AP4Options.EqFreq.FREQ_120HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_120HZ);
                    break;
                case AP4Options.EqFreq.FREQ_500HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_500HZ);
                    break;
                case AP4Options.EqFreq.FREQ_1000HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_1KHZ);
                    break;
                case AP4Options.EqFreq.FREQ_1500HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_1_5KHZ);
                    break;
                case AP4Options.EqFreq.FREQ_2500HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_2_5KHZ);
                    break;
                case AP4Options.EqFreq.FREQ_7500HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_7_5KHZ);
                    break;
                case AP4Options.EqFreq.FREQ_10000HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_10KHZ);
                    break;
                case AP4Options.EqFreq.FREQ_12500HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_12_5KHZ);
                    break;
                case AP4Options.EqFreq.FREQ_15000HZ:
                    cb.SelectedIndex = cb.Items.IndexOf(FREQ_15KHZ);
                    break;
            }
        }

        private AP4Options.EqFreq GetFreqFromComboBoxSelection(ComboBox cb)
        {
            // Returned when the displayed text matches no case, for example when nothing is
            // selected.
            AP4Options.EqFreq RetFreqValue = AP4Options.EqFreq.FREQ_NONE;

            // SelectionBoxItem is the item shown in the closed box. The items are the string
            // constants added by SetupFreqComboBox, so the cast works and the match against them
            // holds.
            switch((String)cb.SelectionBoxItem)
            {
                case FREQ_NONE:
                    RetFreqValue = AP4Options.EqFreq.FREQ_NONE;
                    break;
                case FREQ_60HZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_60HZ;
                    break;
                case FREQ_80HZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_80HZ;
                    break;
                case FREQ_100HZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_100HZ;
                    break;
                case FREQ_120HZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_120HZ;
                    break;
                case FREQ_500HZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_500HZ;
                    break;
                case FREQ_1KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_1000HZ;
                    break;
                case FREQ_1_5KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_1500HZ;
                    break;
                case FREQ_2_5KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_2500HZ;
                    break;
                case FREQ_7_5KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_7500HZ;
                    break;
                case FREQ_10KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_10000HZ;
                    break;
                case FREQ_12_5KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_12500HZ;
                    break;
                case FREQ_15KHZ:
                    RetFreqValue = AP4Options.EqFreq.FREQ_15000HZ;
                    break;
            }

            return RetFreqValue;
        }

        // Functions that will set the items in the list of Qs
        private void SetupQComboBox(ComboBox cb, AP4Options.EqQFactor[] list)
        {
            // Same rebuild as SetupFreqComboBox: cleared, then one string added per known
            // EqQFactor. Unknown values are skipped, and the list must not be null.
            cb.Items.Clear();

            // Replace any required combobox items
            foreach (AP4Options.EqQFactor Qval in list)
            {
                switch (Qval)
                {
                    case AP4Options.EqQFactor.Q_INVALID:
                        cb.Items.Add(Q_INVALID);
                        break;
                    case AP4Options.EqQFactor.Q_0P5:
                        cb.Items.Add(Q_0_50);
                        break;
                    case AP4Options.EqQFactor.Q_0P75:
                        cb.Items.Add(Q_0_75);
                        break;
                    case AP4Options.EqQFactor.Q_1P0:
                        cb.Items.Add(Q_1_00);
                        break;
                    case AP4Options.EqQFactor.Q_1P25:
                        cb.Items.Add(Q_1_25);
                        break;
                    case AP4Options.EqQFactor.Q_1P5:
                        cb.Items.Add(Q_1_50);
                        break;
                    case AP4Options.EqQFactor.Q_2P0:
                        cb.Items.Add(Q_2_00);
                        break;
                }
            }
        }

        private void SelectCurrentIndexQComboBox(ComboBox cb, AP4Options.EqQFactor selectValue)
        {

            // Same lookup as SelectCurrentIndexFreqComboBox: a string that is not listed gives -1
            // and clears the selection.
            switch (selectValue)
            {
                case AP4Options.EqQFactor.Q_INVALID:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_INVALID);
                    break;
                case AP4Options.EqQFactor.Q_0P5:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_0_50);
                    break;
                case AP4Options.EqQFactor.Q_0P75:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_0_75);
                    break;
                case AP4Options.EqQFactor.Q_1P0:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_1_00);
                    break;
                case AP4Options.EqQFactor.Q_1P25:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_1_25);
                    break;
                case AP4Options.EqQFactor.Q_1P5:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_1_50);
                    break;
                case AP4Options.EqQFactor.Q_2P0:
                    cb.SelectedIndex = cb.Items.IndexOf(Q_2_00);
                    break;
            }
        }

        private AP4Options.EqQFactor GetQFromComboBoxSelection(ComboBox cb)
        {
            // Q_INVALID is both a listed option and the fallback, so an explicit Invalid choice
            // and text matching no case give the same result.
            AP4Options.EqQFactor RetQValue = AP4Options.EqQFactor.Q_INVALID;

            // Matches against the same constants that SetupQComboBox adds, so the display strings
            // must stay identical in both places.
            switch ((String)cb.SelectionBoxItem)
            {
                case Q_INVALID:
                    RetQValue = AP4Options.EqQFactor.Q_INVALID;
                    break;
                case Q_0_50:
                    RetQValue = AP4Options.EqQFactor.Q_0P5;
                    break;
                case Q_0_75:
                    RetQValue = AP4Options.EqQFactor.Q_0P75;
                    break;
                case Q_1_00:
                    RetQValue = AP4Options.EqQFactor.Q_1P0;
                    break;
                case Q_1_25:
                    RetQValue = AP4Options.EqQFactor.Q_1P25;
                    break;
                case Q_1_50:
                    RetQValue = AP4Options.EqQFactor.Q_1P5;
                    break;
                case Q_2_00:
                    RetQValue = AP4Options.EqQFactor.Q_2P0;
                    break;
            }

            return RetQValue;
        }

        //
        // Function used in debugging UI.
        //
        public void UpdateAllValues_testUI()
        {
            // Unlike _update_UI_version2, this shows the minimum volume, chime and voice retention
            // panels without reading any capability flag, pending state or value. The controls
            // keep whatever they already hold.
            AmpPRODevice.APModules mod = AmpPRODevice.APModules.AP4OptionsMod;

            UpdatingValues = true;

            // Same availability gate and flag handling as the full refresh.
            if (!APDev.isModuleAvailable(mod))
            {
                UpdatingValues = false;
                return;
            }

            // Set visibilities and enabled states of the UI controls
            DP_MinVol.Visibility = System.Windows.Visibility.Visible;
            DP_MinVol.IsEnabled = true;

            // Set visibilities and enabled states of the UI controls
            DP_Chime.Visibility = System.Windows.Visibility.Visible;
            DP_Chime.IsEnabled = true;
            DP_FrontChimes.Visibility = System.Windows.Visibility.Visible;
            DP_FrontChimes.IsEnabled = true;
            DP_RearChimes.Visibility = System.Windows.Visibility.Visible;
            DP_RearChimes.IsEnabled = true;
            // The chime volume panel is made visible, but its enabled state is left as it was.
            DP_ChimeVol.Visibility = System.Windows.Visibility.Visible;

            // Set visibilities and enabled states of the UI controls
            DP_VoiceRetention.Visibility = System.Windows.Visibility.Visible;
            DP_VoiceRetention.IsEnabled = true;

            // Enabled regardless of the voice retention check box, unlike the full refresh.
            DP_AudioOverlay.IsEnabled = true;
            DP_AudioOverlay.Visibility = System.Windows.Visibility.Visible;

            UpdatingValues = false ;
        }     
    }
}
