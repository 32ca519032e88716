using System;

namespace AmpPRODev
{
    //Amp Pro 4 Options
    public class AP4Options : APBase
    {
        //Matches Firmware definition for use in Set/Get commands
        public enum AP4OptionsCommandKeys
        {
            /// <summary>
            /// The GET keys also serve as the lookup keys for Get_Tx_PendingState and
            /// Get_Rx_PendingState.
            /// </summary>
            AP4_MIN_VOL_PERCENT_GET,
            AP4_MIN_VOL_PERCENT_SET,
            AP4_CENTER_CHANNEL_VOLUME_PERCENT_GET,
            AP4_CENTER_CHANNEL_VOLUME_PERCENT_SET,
            AP4_CHIME_VOL_PERCENT_GET,
            AP4_CHIME_VOL_PERCENT_SET,
            AP4_AUDIO_OVERLAY_PERCENT_GET,
            AP4_AUDIO_OVERLAY_PERCENT_SET,
            AP4_FRONT_CHIME_ENABLE_GET,
            AP4_FRONT_CHIME_ENABLE_SET,
            AP4_REAR_CHIME_ENABLE_GET,
            AP4_REAR_CHIME_ENABLE_SET,
            AP4_VOICE_RETENTION_ENABLE_GET,
            AP4_VOICE_RETENTION_ENABLE_SET,
            AP4_CHIMES_ENABLE_GET,
            AP4_CHIMES_ENABLE_SET,
            AP4_3BEQ_ENABLE_GET,
            AP4_3BEQ_ENABLE_SET,
            AP4_BASS_FREQ_GET,
            AP4_BASS_FREQ_SET,
            AP4_BASS_Q_FACTOR_GET,
            AP4_BASS_Q_FACTOR_SET,
            AP4_MID_FREQ_GET,
            AP4_MID_FREQ_SET,
            AP4_MID_Q_FACTOR_GET,
            AP4_MID_Q_FACTOR_SET,
            AP4_TREB_FREQ_GET,
            AP4_TREB_FREQ_SET,
            AP4_TREB_Q_FACTOR_GET,
            AP4_TREB_Q_FACTOR_SET,

            AP4_MIN_VOL_PERCENT_AVAIL,
            AP4_CENTER_CHANNEL_VOL_PERCENT_AVAIL,
            AP4_CHIME_VOL_PERCENT_AVAIL,
            AP4_AUDIO_OVERLAY_PERCENT_AVAIL,
            AP4_FRONT_CHIME_RETENTION_AVAIL,
            AP4_REAR_CHIME_RETENTION_AVAIL,
            AP4_CHIME_RETENTION_AVAIL,
            AP4_VOICE_RETENTION_AVAIL,
            AP4_EQ_AVAIL,
            AP4_3BAND_EQ_AVAIL,
            AP4_2BAND_EQ_AVAIL,
            AP4_1BAND_EQ_AVAIL,

            AP4_GET_AVAIL_BASS_FREQ,
            AP4_GET_AVAIL_MID_FREQ,
            AP4_GET_AVAIL_TREB_FREQ,
            AP4_GET_AVAIL_BASS_Q,
            AP4_GET_AVAIL_MID_Q,
            AP4_GET_AVAIL_TREB_Q,

            AP4_HANDSFREE_VOLUME_ADJUST_GET,
            AP4_HANDSFREE_VOLUME_ADJUST_SET,
            AP4_HANDSFREE_VOLUME_ADJUST_AVAIL,
            AP4_FRONT_CHIME_VOLUME_ADJUST_GET,
            AP4_FRONT_CHIME_VOLUME_ADJUST_SET,
            AP4_FRONT_CHIME_VOLUME_ADJUST_AVAIL,
            AP4_REAR_CHIME_VOLUME_ADJUST_GET,
            AP4_REAR_CHIME_VOLUME_ADJUST_SET,
            AP4_REAR_CHIME_VOLUME_ADJUST_AVAIL,
        }

        //Unique options here
       
        public enum EqFreq{
            /// <summary>
            /// FREQ_NONE is also what Receive stores when the device sends an out-of-range
            /// frequency.
            /// </summary>
            FREQ_NONE = 0,  //use this when EQ parameter is not available
            FREQ_60HZ,      //Bass
            FREQ_80HZ,
            FREQ_100HZ,
            FREQ_120HZ,
            FREQ_500HZ,     //Mid
            FREQ_1000HZ,
            FREQ_1500HZ,
            FREQ_2500HZ,
            FREQ_7500HZ,    //Treb
            FREQ_10000HZ,
            FREQ_12500HZ,
            /// <summary>
            /// FREQ_15000HZ (value 12) is the upper bound Receive accepts. A value appended after
            /// it would be rejected as FREQ_NONE.
            /// </summary>
            FREQ_15000HZ,
        };

        public enum EqQFactor{
            Q_INVALID = 0,
            Q_0P5,      //Bass
            Q_0P75,     //Mid
            Q_1P0,
            Q_1P25,     //Mid/Treb
            Q_1P5,
            /// <summary>
            /// Q_2P0 (value 6) is the upper bound Receive accepts. A value appended after it would
            /// be rejected as Q_INVALID.
            /// </summary>
            Q_2P0       //Bass
        };

        //Parameters the firmware reports as available, filled in when the configuration is received
        private AvailableConfigs ConfigsAvail;

        //Matches Firmware definitions for communication using 'APBase'
        private enum enumOptionsControlCmd
        {
            /// <summary>
            /// These are implicitly numbered 0 to 16 in declaration order, and those numbers are
            /// the command bytes sent and decoded (MIN_VOL_PERCENT is 0x02 up to
            /// REAR_CHIME_VOLUME_ADJUST_PERCENT at 0x10), so reordering or inserting a member
            /// changes the protocol.
            /// </summary>
            CMD__NAK,
            CMD__CONFIGURATION, 
            CMD__MIN_VOL_PERCENT,
            CMD__CHIME_VOL_PERCENT,
            CMD__AUDIO_OVERLAY_PERCENT,
            CMD__REAR_CHIME_RETENTION,
            CMD__FRONT_CHIME_RETENTION,
            CMD__CHIME_RETENTION,
            CMD__VOICE_RETENTION,
            CMD__3BAND_EQ_ENABLED,
            CMD__3BAND_EQ_BASS_SETTINGS,
            CMD__3BAND_EQ_MID_SETTINGS,
            CMD__3BAND_EQ_TREB_SETTINGS,
            CMD__CENTER_CH_VOL_PERCENT,
            CMD__HANDSFREE_VOLUME_ADJUST_PERCENT,
            CMD__FRONT_CHIME_VOLUME_ADJUST_PERCENT,
            CMD__REAR_CHIME_VOLUME_ADJUST_PERCENT,
            CMD__SAVE = 0xFF
        }

        //Matches Firmware defined bitmasks (out of order from how it appears in the command structure)
        private const byte min_vol_percent_bitMask = 0x01;
        /// <summary>
        /// The masks at or below 0x40 in this group are tested against data[4] only.
        /// </summary>
        private const byte chime_vol_percent_bitMask = 0x02;
        private const byte audio_overlay_percent_bitMask = 0x04;
        private const byte front_chime_retention_bitMask = 0x08;
        private const byte rear_chimes_retention_bitMask = 0x10;
        private const byte chimes_retention_bitMask = 0x20;
        private const byte voice_retention_bitMask = 0x40;

        //EQ Available
        private const byte eq3Band_bitMask = 0x80;
        private const byte eq1Band_bitMask = 0x20;
        
        /// <summary>
        /// The masks from here down are tested against data[5]. They reuse bit values from the
        /// data[4] group with different meanings.
        /// </summary>
        private const byte center_CH_volume_percent_bitMask = 0x40;
        private const byte eq2Band_bitMask = 0x80;
        private const byte Handsfree_Volume_Adjust_bitMask = 0x10;
        private const byte Front_Chime_volume_bitMask = 0x08;
        private const byte Rear_chime_volume_bitMask = 0x04;

        private CurrentValues CurrentOptionValues;

        //Pending flags tracking the requests sent to the amp and the replies still expected from it
        private bool pending_config_request;
        private PendingStates pending_Rx_states;
        private PendingStates pending_Tx_states;
        private PendingChangeCount pending_Tx_change_count;
        
        //Constructor with Reset and Refresh to get the list of valid values first
        public AP4Options()
        {
            // Resets all state, then immediately sends the configuration request, so APBase's Send
            // must already be usable by the time this constructor body runs.
            _reset_flags();
            RefreshSettings();
        }

        //Internal Method to reset flags and identify what parameters are available/valid
        private void _reset_flags(){
            // Clearing availability hides every option until a new configuration reply arrives.
            // CurrentOptionValues is not cleared, so previously received values remain readable.
            ConfigsAvail.MinVolPercentAvail = false;
            ConfigsAvail.ChimeVolPercentAvail = false;
            ConfigsAvail.AudioOverlayPercentAvail = false;
            ConfigsAvail.FrontChimeRetentionAvail = false;
            ConfigsAvail.RearChimeRetentionAvail = false;
            ConfigsAvail.ChimeRetentionAvail = false;
            ConfigsAvail.VoiceRetentionAvail = false;
            ConfigsAvail.eq3BandAvail = false;
            ConfigsAvail.eq1BandAvail = false;
            ConfigsAvail.CenterChVolumePercentAvail = false;
            ConfigsAvail.eq2BandAvail = false;
            ConfigsAvail.HandsFreeVolumeAvail = false;
            ConfigsAvail.FrontChimeVolumePercentAvail = false;
            ConfigsAvail.RearChimeVolumePercentAvail = false;

            // Fresh structs zero every pending flag and change count. pending_config_request is
            // not touched here; RefreshSettings sets it.
            pending_Rx_states = new PendingStates();
            pending_Tx_states = new PendingStates();
            pending_Tx_change_count = new PendingChangeCount();
            
        }

        //Send Methods to build message and sent to the Output Streams
        private void SendMessage(byte cmd, byte type, byte[] payload, byte length)
        {
            // The frame is a 4-byte header (0xAB, command, type, payload length) followed by the
            // payload. For example, setting minimum volume to 50 sends AB 02 01 01 32, which is 5
            // bytes.
            byte[] datapack = new byte[length + 4];
            datapack[0] = 0xAB;
            datapack[1] = cmd;
            datapack[2] = type;
            datapack[3] = length;

            // Only the first 'length' bytes of the payload are copied, so a larger buffer such as
            // the 16-byte one in SetValue is fine. A non-null payload shorter than 'length' makes
            // Array.Copy throw.
            if (payload != null)
                Array.Copy(payload, 0, datapack, 4, length);

            Send(datapack, (byte)(datapack.Length));
        }

        //Refresh to get the list of valid values first
        public void RefreshSettings()
        {

            // Any outstanding Tx counts are discarded, so changes sent before a refresh are no
            // longer tracked.
            _reset_flags();
            
            //Meanwhile we want to know that a full refresh is in process
            pending_config_request = true;

            // Configuration GET with no payload, giving the frame AB 01 02 00. Its reply arrives
            // in Receive as CMD__CONFIGURATION and triggers the per-option reads.
            SendMessage((byte)enumOptionsControlCmd.CMD__CONFIGURATION, (byte)APCommandType.GET, null, 0x00);
        }

        //Receive method to process data
        public bool Receive(byte[] data)
        {
            
            bool msgHandled = true;
            try
            {

                //Convert the message into data template based on message command type
                enumOptionsControlCmd ctrlCmd = (enumOptionsControlCmd)data[1];

                byte eq_freq;
                byte Q_factor;

                // Every reply handled below must have type CURRENT in data[2]. Other types for a
                // known command are ignored but still return true.
                switch (ctrlCmd)
                {
                    case enumOptionsControlCmd.CMD__CONFIGURATION:
                        // The config flag is cleared as soon as the reply arrives, before the
                        // follow-up reads are sent. Their progress is tracked separately by the Rx
                        // flags.
                        pending_config_request = false;
                        // The configuration reply carries two capability bytes, data[4] and
                        // data[5]. Each mask must be tested against its own byte because the same
                        // bit values mean different options in the two bytes.
                        ConfigsAvail.MinVolPercentAvail = (data[4] & min_vol_percent_bitMask) > 0;
                        ConfigsAvail.ChimeVolPercentAvail = (data[4] & chime_vol_percent_bitMask) > 0;
                        ConfigsAvail.AudioOverlayPercentAvail = (data[4] & audio_overlay_percent_bitMask) > 0;
                        ConfigsAvail.FrontChimeRetentionAvail = (data[4] & front_chime_retention_bitMask) > 0;
                        ConfigsAvail.RearChimeRetentionAvail = (data[4] & rear_chimes_retention_bitMask) > 0;
                        ConfigsAvail.ChimeRetentionAvail = (data[4] & chimes_retention_bitMask) > 0;
                        ConfigsAvail.VoiceRetentionAvail = (data[4] & voice_retention_bitMask) > 0;
                        ConfigsAvail.eq3BandAvail = (data[4] & eq3Band_bitMask) > 0;
                        // From here on the masks apply to data[5]. There 0x80 means 2-band EQ
                        // rather than 3-band, 0x40 means center channel rather than voice
                        // retention, and 0x20 means 1-band EQ rather than chime retention.
                        ConfigsAvail.eq1BandAvail = (data[5] & eq1Band_bitMask) > 0;
                        ConfigsAvail.CenterChVolumePercentAvail = (data[5] & center_CH_volume_percent_bitMask) > 0;
                        ConfigsAvail.eq2BandAvail = (data[5] & eq2Band_bitMask) > 0;
                        ConfigsAvail.HandsFreeVolumeAvail = (data[5] & Handsfree_Volume_Adjust_bitMask) > 0; 
                        ConfigsAvail.FrontChimeVolumePercentAvail = (data[5] & Front_Chime_volume_bitMask) > 0;
                        ConfigsAvail.RearChimeVolumePercentAvail = (data[5] & Rear_chime_volume_bitMask) > 0;

                        //Start requesting all Parameters available and we automatically receive the config update
                        if (ConfigsAvail.MinVolPercentAvail)
                        {
                            // The Rx flag is set before the GET is sent so that a reply arriving
                            // straight away finds it set and clears it, instead of being counted
                            // against a sent change.
                            pending_Rx_states.Min_Volume_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__MIN_VOL_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }
                        
                        if (ConfigsAvail.ChimeVolPercentAvail)
                        {
                            pending_Rx_states.Chime_Volume_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__CHIME_VOL_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }
                        
                        if (ConfigsAvail.AudioOverlayPercentAvail)
                        {
                            pending_Rx_states.Audio_Overlay_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__AUDIO_OVERLAY_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }

                        if (ConfigsAvail.RearChimeRetentionAvail)
                        {
                            pending_Rx_states.Rear_Chimes_Enabled = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__REAR_CHIME_RETENTION, (byte)APCommandType.GET, null, 0x00);
                        }

                        if (ConfigsAvail.FrontChimeRetentionAvail)
                        {
                            pending_Rx_states.Front_Chimes_Enabled = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__FRONT_CHIME_RETENTION, (byte)APCommandType.GET, null, 0x00);
                        }

                        if (ConfigsAvail.ChimeRetentionAvail)
                        {
                            pending_Rx_states.Chimes_Enabled = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__CHIME_RETENTION, (byte)APCommandType.GET, null, 0x00);
                        }

                        if (ConfigsAvail.VoiceRetentionAvail)
                        {
                            pending_Rx_states.Voice_Retention_Enabled = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__VOICE_RETENTION, (byte)APCommandType.GET, null, 0x00);
                        }
                        
                        if (ConfigsAvail.HandsFreeVolumeAvail)
                        {
                            pending_Rx_states.HandsFreeVolume_adjust_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__HANDSFREE_VOLUME_ADJUST_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }
                        
                        if (ConfigsAvail.FrontChimeVolumePercentAvail)
                        {
                            pending_Rx_states.FrontChimeVolume_adjust_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__FRONT_CHIME_VOLUME_ADJUST_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }

                        if (ConfigsAvail.RearChimeVolumePercentAvail)
                        {
                            pending_Rx_states.RearChimeVolume_adjust_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__REAR_CHIME_VOLUME_ADJUST_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }

                        //Now we send the EQ detail only if available
                        //EQ 3 Band
                        if (ConfigsAvail.eq3BandAvail)
                        {
                            // The 3-band variant expects one enable reply plus bass, mid and
                            // treble replies. Each band reply clears both its frequency and its Q
                            // flag, so four GETs cover seven flags.
                            pending_Rx_states.Eq3Band_Enabled = true;
                            pending_Rx_states.Eq3Band_Bass_Freq = true;
                            pending_Rx_states.Eq3Band_Bass_Q = true;
                            pending_Rx_states.Eq3Band_Mid_Freq = true;
                            pending_Rx_states.Eq3Band_Mid_Q = true;
                            pending_Rx_states.Eq3Band_Treb_Freq = true;
                            pending_Rx_states.Eq3Band_Treb_Q = true;

                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_ENABLED, (byte)APCommandType.GET, null, 0x00);
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_BASS_SETTINGS, (byte)APCommandType.GET, null, 0x00);
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_MID_SETTINGS, (byte)APCommandType.GET, null, 0x00);
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_TREB_SETTINGS, (byte)APCommandType.GET, null, 0x00);
                        }
                        //EQ 2 Band
                        else if (ConfigsAvail.eq2BandAvail)
                        {
                            // The 2-band variant reads only the enable state, bass and treble, so
                            // the mid flags are never set and a missing mid reply does not hold up
                            // check_if_all_pending_RX_complete.
                            pending_Rx_states.Eq3Band_Enabled = true;
                            pending_Rx_states.Eq3Band_Bass_Freq = true;
                            pending_Rx_states.Eq3Band_Bass_Q = true;
                            pending_Rx_states.Eq3Band_Treb_Freq = true;
                            pending_Rx_states.Eq3Band_Treb_Q = true;
                            
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_ENABLED, (byte)APCommandType.GET, null, 0x00);
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_BASS_SETTINGS, (byte)APCommandType.GET, null, 0x00);
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_TREB_SETTINGS, (byte)APCommandType.GET, null, 0x00);
                        }
                        //EQ 1 Band
                        else if (ConfigsAvail.eq1BandAvail)
                        {
                            // The 1-band variant reads only the enable state and bass. The Eq3Band
                            // fields and the CMD__3BAND_EQ_ENABLED command are shared by all three
                            // EQ variants.
                            pending_Rx_states.Eq3Band_Enabled = true;
                            pending_Rx_states.Eq3Band_Bass_Freq = true;
                            pending_Rx_states.Eq3Band_Bass_Q = true;

                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_ENABLED, (byte)APCommandType.GET, null, 0x00);
                            SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_BASS_SETTINGS, (byte)APCommandType.GET, null, 0x00);
                        }
                        
                        // The center channel read is sent after the EQ reads regardless of which
                        // EQ variant, if any, is present.
                        if (ConfigsAvail.CenterChVolumePercentAvail)
                        {
                            pending_Rx_states.Center_Channel_Volume_Percent = true;
                            SendMessage((byte)enumOptionsControlCmd.CMD__CENTER_CH_VOL_PERCENT, (byte)APCommandType.GET, null, 0x00);
                        }

                        
                        break;

                    case enumOptionsControlCmd.CMD__MIN_VOL_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Min_Volume_Percent = data[4];

                            // A CURRENT reply first satisfies an outstanding read request and only
                            // then counts against sent changes. Unsolicited updates with neither
                            // flag set still refresh the stored value but leave both flags alone.
                            // The same two-step check repeats for every option below.
                            if (pending_Rx_states.Min_Volume_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Min_Volume_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Min_Volume_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Min_Volume_Percent--;
                                // The Tx flag stays set until every SET sent for this option has
                                // been echoed back. For example, two quick SETs raise the count to
                                // 2, the first reply drops it to 1 with the flag still true, and
                                // the second reply drops it to 0 and clears the flag.
                                pending_Tx_states.Min_Volume_Percent = (pending_Tx_change_count.Min_Volume_Percent != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__CHIME_VOL_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Chime_Volume_Percent = data[4];

                            if (pending_Rx_states.Chime_Volume_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Chime_Volume_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Chime_Volume_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Chime_Volume_Percent--;
                                pending_Tx_states.Chime_Volume_Percent = (pending_Tx_change_count.Chime_Volume_Percent != 0);
                            }
                        }
                        
                        break;

                    case enumOptionsControlCmd.CMD__AUDIO_OVERLAY_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Audio_Overlay_Percent = data[4];

                            if (pending_Rx_states.Audio_Overlay_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Audio_Overlay_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Audio_Overlay_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Audio_Overlay_Percent--;
                                pending_Tx_states.Audio_Overlay_Percent = (pending_Tx_change_count.Audio_Overlay_Percent != 0);
                            }
                        }
                        
                        break;
                    
                    case enumOptionsControlCmd.CMD__REAR_CHIME_RETENTION:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Rear_Chimes_Enabled = data[4] > 0;

                            if (pending_Rx_states.Rear_Chimes_Enabled)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Rear_Chimes_Enabled = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Rear_Chimes_Enabled)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Rear_Chimes_Enabled--;
                                pending_Tx_states.Rear_Chimes_Enabled = (pending_Tx_change_count.Rear_Chimes_Enabled != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__FRONT_CHIME_RETENTION:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Front_Chimes_Enabled = data[4] > 0;

                            if (pending_Rx_states.Front_Chimes_Enabled)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Front_Chimes_Enabled = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Front_Chimes_Enabled)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Front_Chimes_Enabled--;
                                pending_Tx_states.Front_Chimes_Enabled = (pending_Tx_change_count.Front_Chimes_Enabled != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__CHIME_RETENTION:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Chimes_Enabled = data[4] > 0;

                            if (pending_Rx_states.Chimes_Enabled)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Chimes_Enabled = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Chimes_Enabled)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Chimes_Enabled--;
                                pending_Tx_states.Chimes_Enabled = (pending_Tx_change_count.Chimes_Enabled != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__VOICE_RETENTION:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Voice_Retention_Enabled = data[4] > 0;

                            if (pending_Rx_states.Voice_Retention_Enabled)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Voice_Retention_Enabled = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Voice_Retention_Enabled)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Voice_Retention_Enabled--;
                                pending_Tx_states.Voice_Retention_Enabled = (pending_Tx_change_count.Voice_Retention_Enabled != 0);
                            }
                        }
                        break;
                    
                    case enumOptionsControlCmd.CMD__3BAND_EQ_ENABLED:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Eq3Band_Enabled = data[4] > 0;

                            if (pending_Rx_states.Eq3Band_Enabled)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Eq3Band_Enabled = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Eq3Band_Enabled)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Eq3Band_Enabled--;
                                pending_Tx_states.Eq3Band_Enabled = (pending_Tx_change_count.Eq3Band_Enabled != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__3BAND_EQ_BASS_SETTINGS:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            eq_freq = data[4];
                            Q_factor = data[4+1];

                            // The range check accepts 0 (FREQ_NONE) through 12 (FREQ_15000HZ). It
                            // does not check that the frequency belongs to this band; the per-band
                            // lists are only offered through GetValue.
                            if (eq_freq <= (byte)EqFreq.FREQ_15000HZ)
                            {
                                CurrentOptionValues.Eq3Band_Bass_Freq = (EqFreq)(data[4]);

                                if (pending_Rx_states.Eq3Band_Bass_Freq)
                                {
                                    //First received, we clear the pending for Rx
                                    pending_Rx_states.Eq3Band_Bass_Freq = false;
                                }
                                //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                                else if (pending_Tx_states.Eq3Band_Bass_Freq)
                                {
                                    //When all toggles are all received, we clear the pending for Tx
                                    pending_Tx_change_count.Eq3Band_Bass_Freq--;
                                    pending_Tx_states.Eq3Band_Bass_Freq = (pending_Tx_change_count.Eq3Band_Bass_Freq != 0);
                                }
                            }
                            else
                            {
                                // An out-of-range frequency is stored as FREQ_NONE and leaves both
                                // pending flags untouched, so a read or change waiting on this
                                // field stays pending.
                                CurrentOptionValues.Eq3Band_Bass_Freq = EqFreq.FREQ_NONE;
                            }

                            // Q is validated separately from frequency, so one half of the pair
                            // can be accepted while the other is replaced by Q_INVALID. The valid
                            // range is 0 to 6 (Q_2P0).
                            if (Q_factor <= (byte)EqQFactor.Q_2P0)
                            {
                                CurrentOptionValues.Eq3Band_Bass_Q = (EqQFactor)(data[4 + 1]);

                                if (pending_Rx_states.Eq3Band_Bass_Q)
                                {
                                    //First received, we clear the pending for Rx
                                    pending_Rx_states.Eq3Band_Bass_Q = false;
                                }
                                //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                                else if (pending_Tx_states.Eq3Band_Bass_Q)
                                {
                                    //When all toggles are all received, we clear the pending for Tx
                                    pending_Tx_change_count.Eq3Band_Bass_Q--;
                                    pending_Tx_states.Eq3Band_Bass_Q = (pending_Tx_change_count.Eq3Band_Bass_Q != 0);
                                }
                            }
                            else
                            {
                                // An out-of-range Q leaves the Q pending flags untouched.
                                CurrentOptionValues.Eq3Band_Bass_Q = EqQFactor.Q_INVALID;
                            }
                            
                        }
                        break;
                    
                    case enumOptionsControlCmd.CMD__3BAND_EQ_MID_SETTINGS:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            eq_freq = data[4];
                            Q_factor = data[4+1];

                            // Same 0 to 12 range check as bass. An out-of-range mid frequency
                            // becomes FREQ_NONE and keeps its flags pending.
                            if (eq_freq <= (byte)EqFreq.FREQ_15000HZ)
                            {
                                CurrentOptionValues.Eq3Band_Mid_Freq = (EqFreq)(data[4]);

                                if (pending_Rx_states.Eq3Band_Mid_Freq)
                                {
                                    //First received, we clear the pending for Rx
                                    pending_Rx_states.Eq3Band_Mid_Freq = false;
                                }
                                //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                                else if (pending_Tx_states.Eq3Band_Mid_Freq)
                                {
                                    //When all toggles are all received, we clear the pending for Tx
                                    pending_Tx_change_count.Eq3Band_Mid_Freq--;
                                    pending_Tx_states.Eq3Band_Mid_Freq = (pending_Tx_change_count.Eq3Band_Mid_Freq != 0);
                                }
                            }
                            else
                            {
                                CurrentOptionValues.Eq3Band_Mid_Freq = EqFreq.FREQ_NONE;
                            }

                            // Same 0 to 6 Q check as bass. An out-of-range mid Q becomes Q_INVALID
                            // and keeps its flags pending.
                            if (Q_factor <= (byte)EqQFactor.Q_2P0)
                            {
                                CurrentOptionValues.Eq3Band_Mid_Q = (EqQFactor)(data[4 + 1]);

                                if (pending_Rx_states.Eq3Band_Mid_Q)
                                {
                                    //First received, we clear the pending for Rx
                                    pending_Rx_states.Eq3Band_Mid_Q = false;
                                }
                                //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                                else if (pending_Tx_states.Eq3Band_Mid_Q)
                                {
                                    //When all toggles are all received, we clear the pending for Tx
                                    pending_Tx_change_count.Eq3Band_Mid_Q--;
                                    pending_Tx_states.Eq3Band_Mid_Q = (pending_Tx_change_count.Eq3Band_Mid_Q != 0);
                                }
                            }
                            else
                            {
                                CurrentOptionValues.Eq3Band_Mid_Q = EqQFactor.Q_INVALID;
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__3BAND_EQ_TREB_SETTINGS:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            eq_freq = data[4];
                            Q_factor = data[4+1];

                            // Same 0 to 12 range check as bass. An out-of-range treble frequency
                            // becomes FREQ_NONE and keeps its flags pending.
                            if (eq_freq <= (byte)EqFreq.FREQ_15000HZ)
                            {
                                CurrentOptionValues.Eq3Band_Treb_Freq = (EqFreq)(data[4]);

                                if (pending_Rx_states.Eq3Band_Treb_Freq)
                                {
                                    //First received, we clear the pending for Rx
                                    pending_Rx_states.Eq3Band_Treb_Freq = false;
                                }
                                //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                                else if (pending_Tx_states.Eq3Band_Treb_Freq)
                                {
                                    //When all toggles are all received, we clear the pending for Tx
                                    pending_Tx_change_count.Eq3Band_Treb_Freq--;
                                    pending_Tx_states.Eq3Band_Treb_Freq = (pending_Tx_change_count.Eq3Band_Treb_Freq != 0);
                                }
                            }
                            else
                            {
                                CurrentOptionValues.Eq3Band_Treb_Freq = EqFreq.FREQ_NONE;
                            }

                            // Same 0 to 6 Q check as bass. An out-of-range treble Q becomes
                            // Q_INVALID and keeps its flags pending.
                            if (Q_factor <= (byte)EqQFactor.Q_2P0)
                            {
                                CurrentOptionValues.Eq3Band_Treb_Q = (EqQFactor)(data[4 + 1]);

                                if (pending_Rx_states.Eq3Band_Treb_Q)
                                {
                                    //First received, we clear the pending for Rx
                                    pending_Rx_states.Eq3Band_Treb_Q = false;
                                }
                                //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                                else if (pending_Tx_states.Eq3Band_Treb_Q)
                                {
                                    //When all toggles are all received, we clear the pending for Tx
                                    pending_Tx_change_count.Eq3Band_Treb_Q--;
                                    pending_Tx_states.Eq3Band_Treb_Q = (pending_Tx_change_count.Eq3Band_Treb_Q != 0);
                                }
                            }
                            else
                            {
                                CurrentOptionValues.Eq3Band_Treb_Q = EqQFactor.Q_INVALID;
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__CENTER_CH_VOL_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.Center_Channel_Volume_Percent = data[4];

                            if (pending_Rx_states.Center_Channel_Volume_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.Center_Channel_Volume_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.Center_Channel_Volume_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.Center_Channel_Volume_Percent--;
                                pending_Tx_states.Center_Channel_Volume_Percent = (pending_Tx_change_count.Center_Channel_Volume_Percent != 0);
                            }
                        }
                        break;

                    
                    case enumOptionsControlCmd.CMD__HANDSFREE_VOLUME_ADJUST_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.HandsFreeVolume_adjust_Percent = data[4];

                            if (pending_Rx_states.HandsFreeVolume_adjust_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.HandsFreeVolume_adjust_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.HandsFreeVolume_adjust_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.HandsFreeVolume_adjust_Percent--;
                                pending_Tx_states.HandsFreeVolume_adjust_Percent = (pending_Tx_change_count.HandsFreeVolume_adjust_Percent != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__FRONT_CHIME_VOLUME_ADJUST_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.FrontChimeVolume_adjust_Percent = data[4];

                            if (pending_Rx_states.FrontChimeVolume_adjust_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.FrontChimeVolume_adjust_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.FrontChimeVolume_adjust_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.FrontChimeVolume_adjust_Percent--;
                                pending_Tx_states.FrontChimeVolume_adjust_Percent = (pending_Tx_change_count.FrontChimeVolume_adjust_Percent != 0);
                            }
                        }
                        break;

                    case enumOptionsControlCmd.CMD__REAR_CHIME_VOLUME_ADJUST_PERCENT:
                        if (data[2] == (byte)APCommandType.CURRENT)
                        {
                            CurrentOptionValues.RearChimeVolume_adjust_Percent = data[4];

                            if (pending_Rx_states.RearChimeVolume_adjust_Percent)
                            {
                                //First received, we clear the pending for Rx
                                pending_Rx_states.RearChimeVolume_adjust_Percent = false;
                            }
                            //If the value is received from first onConnect, and we receive unsolicited update from device, we want to make sure we dont clear the flags.
                            else if (pending_Tx_states.RearChimeVolume_adjust_Percent)
                            {
                                //When all toggles are all received, we clear the pending for Tx
                                pending_Tx_change_count.RearChimeVolume_adjust_Percent--;
                                pending_Tx_states.RearChimeVolume_adjust_Percent = (pending_Tx_change_count.RearChimeVolume_adjust_Percent != 0);
                            }
                        }
                        break;

                    // NAK and SAVE are accepted without changing any value or pending flag. In
                    // particular, a NAK does not clear pending_config_request or any Tx count.
                    case enumOptionsControlCmd.CMD__NAK:
                        break;

                    case enumOptionsControlCmd.CMD__SAVE:
                        break;
                }
                
            }
            catch (Exception)
            {
                // Any exception, such as a null array or one too short for the indices read (six
                // bytes for configuration and EQ replies, five for the rest), makes this return
                // false. Fields assigned before the failing index keep their new values.
                msgHandled = false;
            }

            return msgHandled;
        }
        
        //Get for Utility program to call
        public object GetValue(AP4OptionsCommandKeys key, object arg = null)
        {
            object r = null;

            // Only GET, AVAIL and GET_AVAIL keys have a case. SET keys and any other key return
            // null.
            switch(key)
            {
                case AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_GET:
                    r = CurrentOptionValues.Min_Volume_Percent;
                    break;
                case AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_GET:
                    r = CurrentOptionValues.Chime_Volume_Percent;
                    break;
                case AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_GET:
                    r = CurrentOptionValues.Audio_Overlay_Percent;
                    break;
                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_ENABLE_GET:
                    r = CurrentOptionValues.Front_Chimes_Enabled;
                    break;
                case AP4OptionsCommandKeys.AP4_REAR_CHIME_ENABLE_GET:
                    r = CurrentOptionValues.Rear_Chimes_Enabled;
                    break;
                case AP4OptionsCommandKeys.AP4_VOICE_RETENTION_ENABLE_GET:
                    r = CurrentOptionValues.Voice_Retention_Enabled;
                    break;
                case AP4OptionsCommandKeys.AP4_CHIMES_ENABLE_GET:
                    r = CurrentOptionValues.Chimes_Enabled;
                    break;
                case AP4OptionsCommandKeys.AP4_3BEQ_ENABLE_GET:
                    r = CurrentOptionValues.Eq3Band_Enabled;
                    break;
                case AP4OptionsCommandKeys.AP4_BASS_FREQ_GET:
                    r = CurrentOptionValues.Eq3Band_Bass_Freq;
                    break;
                case AP4OptionsCommandKeys.AP4_BASS_Q_FACTOR_GET:
                    r = CurrentOptionValues.Eq3Band_Bass_Q;
                    break;
                case AP4OptionsCommandKeys.AP4_MID_FREQ_GET:
                    r = CurrentOptionValues.Eq3Band_Mid_Freq;
                    break;
                case AP4OptionsCommandKeys.AP4_MID_Q_FACTOR_GET:
                    r = CurrentOptionValues.Eq3Band_Mid_Q;
                    break;
                case AP4OptionsCommandKeys.AP4_TREB_FREQ_GET:
                    r = CurrentOptionValues.Eq3Band_Treb_Freq;
                    break;
                case AP4OptionsCommandKeys.AP4_TREB_Q_FACTOR_GET:
                    r = CurrentOptionValues.Eq3Band_Treb_Q;
                    break;
                case AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOLUME_PERCENT_GET:
                    r = CurrentOptionValues.Center_Channel_Volume_Percent;
                    break;
                case AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_GET:
                    r = CurrentOptionValues.HandsFreeVolume_adjust_Percent;
                    break;
                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_GET:
                    r = CurrentOptionValues.FrontChimeVolume_adjust_Percent;
                    break;
                case AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_GET:
                    r = CurrentOptionValues.RearChimeVolume_adjust_Percent;
                    break;
                    
                //Advanced controls 
                case AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_AVAIL:
                    r = ConfigsAvail.MinVolPercentAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_AVAIL:
                    r = ConfigsAvail.ChimeVolPercentAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_AVAIL:
                    r = ConfigsAvail.AudioOverlayPercentAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_RETENTION_AVAIL:
                    r = ConfigsAvail.FrontChimeRetentionAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_REAR_CHIME_RETENTION_AVAIL:
                    r = ConfigsAvail.RearChimeRetentionAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_CHIME_RETENTION_AVAIL:
                    r = ConfigsAvail.ChimeRetentionAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_VOICE_RETENTION_AVAIL:
                    r = ConfigsAvail.VoiceRetentionAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_EQ_AVAIL:
                    // AP4_EQ_AVAIL is true if any of the 3-band, 2-band or 1-band variants was
                    // reported.
                    if(ConfigsAvail.eq3BandAvail || ConfigsAvail.eq2BandAvail || ConfigsAvail.eq1BandAvail)
                        r = true;
                    else 
                        r = false;
                    break;
                case AP4OptionsCommandKeys.AP4_3BAND_EQ_AVAIL:
                    r = ConfigsAvail.eq3BandAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_2BAND_EQ_AVAIL:
                    r = ConfigsAvail.eq2BandAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_1BAND_EQ_AVAIL:
                    r = ConfigsAvail.eq1BandAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOL_PERCENT_AVAIL:
                    r = ConfigsAvail.CenterChVolumePercentAvail;
                    break;


                // These lists are fixed here rather than read from the device. A new array is
                // built on every call, so callers may modify the one they receive.
                case AP4OptionsCommandKeys.AP4_GET_AVAIL_BASS_FREQ:
                     var possible_bass_freqs = new EqFreq[]
                     {EqFreq.FREQ_60HZ,EqFreq.FREQ_80HZ,EqFreq.FREQ_100HZ,EqFreq.FREQ_120HZ};
                     r = possible_bass_freqs;
                    break;
                case AP4OptionsCommandKeys.AP4_GET_AVAIL_MID_FREQ:
                     var possible_mid_freqs = new EqFreq[]
                     {EqFreq.FREQ_500HZ,EqFreq.FREQ_1000HZ,EqFreq.FREQ_1500HZ,EqFreq.FREQ_2500HZ};
                     r = possible_mid_freqs;
                    break;
                case AP4OptionsCommandKeys.AP4_GET_AVAIL_TREB_FREQ:
                     var possible_treb_freqs = new EqFreq[]
                     {EqFreq.FREQ_7500HZ,EqFreq.FREQ_10000HZ,EqFreq.FREQ_12500HZ,EqFreq.FREQ_15000HZ};
                     r = possible_treb_freqs;
                    break;
                case AP4OptionsCommandKeys.AP4_GET_AVAIL_BASS_Q:
                     var possible_bass_q_factors = new EqQFactor[]
                     {EqQFactor.Q_0P5,EqQFactor.Q_1P0,EqQFactor.Q_1P5,EqQFactor.Q_2P0};
                     r = possible_bass_q_factors;
                    break;
                case AP4OptionsCommandKeys.AP4_GET_AVAIL_MID_Q:
                    var possible_mid_q_factors = new EqQFactor[]
                     {EqQFactor.Q_0P75,EqQFactor.Q_1P0,EqQFactor.Q_1P25,EqQFactor.Q_1P5};
                     r = possible_mid_q_factors;
                    break;
                // Treble offers only two Q choices, unlike the four for bass and mid.
                case AP4OptionsCommandKeys.AP4_GET_AVAIL_TREB_Q:
                     var possible_treb_q_factors = new EqQFactor[]
                     {EqQFactor.Q_0P75,EqQFactor.Q_1P25};
                     r = possible_treb_q_factors;
                    break;
                
                case AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_AVAIL:
                    r = ConfigsAvail.HandsFreeVolumeAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_AVAIL:
                    r = ConfigsAvail.FrontChimeVolumePercentAvail;
                    break;
                case AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_AVAIL:
                    r = ConfigsAvail.RearChimeVolumePercentAvail;
                    break;
            }
            
            return r;
        }

        //Set for Utility program to call
        public void SetValue(AP4OptionsCommandKeys key, object value)
        {
            // Each case writes only its first one or two bytes, and SendMessage copies just that
            // many.
            byte[] payload = new byte[16];

            switch (key)
            {
                case AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_SET:
                    // The value must be a boxed byte, because unboxing a boxed int here throws
                    // InvalidCastException. The same rule applies to every percent setter below.
                    payload[0] = (byte)value;

                    // The flag and count are raised before sending so the echoed CURRENT reply can
                    // decrement them. Each SET adds one, and only matching replies bring the count
                    // back to zero.
                    pending_Tx_states.Min_Volume_Percent = true;
                    pending_Tx_change_count.Min_Volume_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__MIN_VOL_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_SET:
                    payload[0] = (byte)value;

                    pending_Tx_states.Chime_Volume_Percent = true;
                    pending_Tx_change_count.Chime_Volume_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__CHIME_VOL_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_SET:
                    payload[0] = (byte)value;

                    pending_Tx_states.Audio_Overlay_Percent = true;
                    pending_Tx_change_count.Audio_Overlay_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__AUDIO_OVERLAY_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;
                
                case AP4OptionsCommandKeys.AP4_REAR_CHIME_ENABLE_SET:
                    // Enable setters expect a boxed bool and send it as 1 or 0. Receive treats any
                    // non-zero byte as enabled.
                    payload[0] = (byte)((bool)value ? 1 : 0);

                    pending_Tx_states.Rear_Chimes_Enabled = true;
                    pending_Tx_change_count.Rear_Chimes_Enabled++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__REAR_CHIME_RETENTION, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_ENABLE_SET:
                    payload[0] = (byte)((bool)value ? 1 : 0);

                    pending_Tx_states.Front_Chimes_Enabled = true;
                    pending_Tx_change_count.Front_Chimes_Enabled++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__FRONT_CHIME_RETENTION, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_CHIMES_ENABLE_SET:
                    payload[0] = (byte)((bool)value ? 1 : 0);

                    pending_Tx_states.Chimes_Enabled = true;
                    pending_Tx_change_count.Chimes_Enabled++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__CHIME_RETENTION, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_VOICE_RETENTION_ENABLE_SET:
                    payload[0] = (byte)((bool)value ? 1 : 0);

                    pending_Tx_states.Voice_Retention_Enabled = true;
                    pending_Tx_change_count.Voice_Retention_Enabled++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__VOICE_RETENTION, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_3BEQ_ENABLE_SET:
                    payload[0] = (byte)((bool)value ? 1 : 0);

                    pending_Tx_states.Eq3Band_Enabled = true;
                    pending_Tx_change_count.Eq3Band_Enabled++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_ENABLED, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_BASS_FREQ_SET:
                    // The EQ setters expect a boxed EqFreq or EqQFactor, whose numeric value is
                    // sent as the byte.
                    payload[0] = (byte)(EqFreq)value;
                    // The bass command always carries frequency and Q together, so the Q half is
                    // taken from the last value received from the amp or set here. If neither has
                    // happened yet, that field still holds its default of 0 (Q_INVALID) and 0 is
                    // sent. The frequency is kept, so a Q set before the amp echoes this one
                    // carries it.
                    payload[1] = (byte)CurrentOptionValues.Eq3Band_Bass_Q;
                    CurrentOptionValues.Eq3Band_Bass_Freq = (EqFreq)value;

                    pending_Tx_states.Eq3Band_Bass_Freq = true;
                    pending_Tx_change_count.Eq3Band_Bass_Freq++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_BASS_SETTINGS, (byte)APCommandType.SET, payload, 0x02);
                    break;

                case AP4OptionsCommandKeys.AP4_BASS_Q_FACTOR_SET:
                    // The frequency half is the last one received or set, so changing Q
                    // resends the current frequency unchanged. Before either it is 0
                    // (FREQ_NONE).
                    payload[0] = (byte)CurrentOptionValues.Eq3Band_Bass_Freq;
                    payload[1] = (byte)(EqQFactor)value;
                    CurrentOptionValues.Eq3Band_Bass_Q = (EqQFactor)value;

                    pending_Tx_states.Eq3Band_Bass_Q = true;
                    pending_Tx_change_count.Eq3Band_Bass_Q++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_BASS_SETTINGS, (byte)APCommandType.SET, payload, 0x02);
                    break;

                case AP4OptionsCommandKeys.AP4_MID_FREQ_SET:
                    payload[0] = (byte)(EqFreq)value;
                    // The mid command carries the pair, so the Q half comes from the last mid Q
                    // received or set, which is 0 until then.
                    payload[1] = (byte)CurrentOptionValues.Eq3Band_Mid_Q;
                    CurrentOptionValues.Eq3Band_Mid_Freq = (EqFreq)value;

                    pending_Tx_states.Eq3Band_Mid_Freq = true;
                    pending_Tx_change_count.Eq3Band_Mid_Freq++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_MID_SETTINGS, (byte)APCommandType.SET, payload, 0x02);
                    break;
                case AP4OptionsCommandKeys.AP4_MID_Q_FACTOR_SET:
                    // The frequency half comes from the last mid frequency received or set,
                    // which is 0 until then.
                    payload[0] = (byte)CurrentOptionValues.Eq3Band_Mid_Freq;
                    payload[1] = (byte)(EqQFactor)value;
                    CurrentOptionValues.Eq3Band_Mid_Q = (EqQFactor)value;

                    pending_Tx_states.Eq3Band_Mid_Q = true;
                    pending_Tx_change_count.Eq3Band_Mid_Q++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_MID_SETTINGS, (byte)APCommandType.SET, payload, 0x02);
                    break;
                
                case AP4OptionsCommandKeys.AP4_TREB_FREQ_SET:
                    payload[0] = (byte)(EqFreq)value;
                    // The treble command carries the pair, so the Q half comes from the last
                    // treble Q received or set, which is 0 until then.
                    payload[1] = (byte)CurrentOptionValues.Eq3Band_Treb_Q;
                    CurrentOptionValues.Eq3Band_Treb_Freq = (EqFreq)value;

                    pending_Tx_states.Eq3Band_Treb_Freq = true;
                    pending_Tx_change_count.Eq3Band_Treb_Freq++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_TREB_SETTINGS, (byte)APCommandType.SET, payload, 0x02);
                    break;
                case AP4OptionsCommandKeys.AP4_TREB_Q_FACTOR_SET:
                    // The frequency half comes from the last treble frequency received or set,
                    // which is 0 until then.
                    payload[0] = (byte)CurrentOptionValues.Eq3Band_Treb_Freq;
                    payload[1] = (byte)(EqQFactor)value;
                    CurrentOptionValues.Eq3Band_Treb_Q = (EqQFactor)value;

                    pending_Tx_states.Eq3Band_Treb_Q = true;
                    pending_Tx_change_count.Eq3Band_Treb_Q++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__3BAND_EQ_TREB_SETTINGS, (byte)APCommandType.SET, payload, 0x02);
                    break;

                case AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOLUME_PERCENT_SET:
                    payload[0] = (byte)value;

                    pending_Tx_states.Center_Channel_Volume_Percent = true;
                    pending_Tx_change_count.Center_Channel_Volume_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__CENTER_CH_VOL_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_SET:
                    payload[0] = (byte)value;

                    pending_Tx_states.HandsFreeVolume_adjust_Percent = true;
                    pending_Tx_change_count.HandsFreeVolume_adjust_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__HANDSFREE_VOLUME_ADJUST_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_SET:
                    payload[0] = (byte)value;

                    pending_Tx_states.FrontChimeVolume_adjust_Percent = true;
                    pending_Tx_change_count.FrontChimeVolume_adjust_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__FRONT_CHIME_VOLUME_ADJUST_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;

                case AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_SET:
                    payload[0] = (byte)value;

                    pending_Tx_states.RearChimeVolume_adjust_Percent = true;
                    pending_Tx_change_count.RearChimeVolume_adjust_Percent++;

                    SendMessage((byte)enumOptionsControlCmd.CMD__REAR_CHIME_VOLUME_ADJUST_PERCENT, (byte)APCommandType.SET, payload, 0x01);
                    break;

            }

        }

        /// <summary>
        /// Keyed by the GET keys; SET and AVAIL keys fall through and report false. A true result
        /// means a sent change has not yet been echoed by the amp.
        /// </summary>
        public bool Get_Tx_PendingState(AP4OptionsCommandKeys key)
        {
            bool state = false;

            switch (key)
            {
                case AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_GET:
                    state = pending_Tx_states.Min_Volume_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_GET:
                    state = pending_Tx_states.Chime_Volume_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_GET:
                    state = pending_Tx_states.Audio_Overlay_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_REAR_CHIME_ENABLE_GET:
                    state = pending_Tx_states.Rear_Chimes_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_ENABLE_GET:
                    state = pending_Tx_states.Front_Chimes_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_CHIMES_ENABLE_GET:
                    state = pending_Tx_states.Chimes_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_VOICE_RETENTION_ENABLE_GET:
                    state = pending_Tx_states.Voice_Retention_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_3BEQ_ENABLE_GET:
                    state = pending_Tx_states.Eq3Band_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_BASS_FREQ_GET:
                    state = pending_Tx_states.Eq3Band_Bass_Freq;
                    break;

                case AP4OptionsCommandKeys.AP4_BASS_Q_FACTOR_GET:
                    state = pending_Tx_states.Eq3Band_Bass_Q;
                    break;

                case AP4OptionsCommandKeys.AP4_MID_FREQ_GET:
                    state = pending_Tx_states.Eq3Band_Mid_Freq;
                    break;

                case AP4OptionsCommandKeys.AP4_MID_Q_FACTOR_GET:
                    state = pending_Tx_states.Eq3Band_Mid_Q;
                    break;

                case AP4OptionsCommandKeys.AP4_TREB_FREQ_GET:
                    state = pending_Tx_states.Eq3Band_Treb_Freq;
                    break;

                case AP4OptionsCommandKeys.AP4_TREB_Q_FACTOR_GET:
                    state = pending_Tx_states.Eq3Band_Treb_Q;
                    break;

                case AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOLUME_PERCENT_GET:
                    state = pending_Tx_states.Center_Channel_Volume_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_GET:
                    state = pending_Tx_states.HandsFreeVolume_adjust_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_GET:
                    state = pending_Tx_states.FrontChimeVolume_adjust_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_GET:
                    state = pending_Tx_states.RearChimeVolume_adjust_Percent;
                    break;
                

            }

            return state;
        }

        //Get states from the pending flags
        public bool Get_Rx_PendingState(AP4OptionsCommandKeys key)
        {
            // Keyed by the GET keys, like the Tx lookup. A true result means the value requested
            // after the configuration reply has not yet arrived.
            bool state = false;

            switch (key)
            {
                case AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_GET:
                    state = pending_Rx_states.Min_Volume_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_GET:
                    state = pending_Rx_states.Chime_Volume_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_GET:
                    state = pending_Rx_states.Audio_Overlay_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_REAR_CHIME_ENABLE_GET:
                    state = pending_Rx_states.Rear_Chimes_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_ENABLE_GET:
                    state = pending_Rx_states.Front_Chimes_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_CHIMES_ENABLE_GET:
                    state = pending_Rx_states.Chimes_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_VOICE_RETENTION_ENABLE_GET:
                    state = pending_Rx_states.Voice_Retention_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_3BEQ_ENABLE_GET:
                    state = pending_Rx_states.Eq3Band_Enabled;
                    break;

                case AP4OptionsCommandKeys.AP4_BASS_FREQ_GET:
                    state = pending_Rx_states.Eq3Band_Bass_Freq;
                    break;

                case AP4OptionsCommandKeys.AP4_BASS_Q_FACTOR_GET:
                    state = pending_Rx_states.Eq3Band_Bass_Q;
                    break;

                case AP4OptionsCommandKeys.AP4_MID_FREQ_GET:
                    state = pending_Rx_states.Eq3Band_Mid_Freq;
                    break;

                case AP4OptionsCommandKeys.AP4_MID_Q_FACTOR_GET:
                    state = pending_Rx_states.Eq3Band_Mid_Q;
                    break;

                case AP4OptionsCommandKeys.AP4_TREB_FREQ_GET:
                    state = pending_Rx_states.Eq3Band_Treb_Freq;
                    break;

                case AP4OptionsCommandKeys.AP4_TREB_Q_FACTOR_GET:
                    state = pending_Rx_states.Eq3Band_Treb_Q;
                    break;

                case AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOLUME_PERCENT_GET:
                    state = pending_Rx_states.Center_Channel_Volume_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_GET:
                    state = pending_Rx_states.HandsFreeVolume_adjust_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_GET:
                    state = pending_Rx_states.FrontChimeVolume_adjust_Percent;
                    break;

                case AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_GET:
                    state = pending_Rx_states.RearChimeVolume_adjust_Percent;
                    break;
                
                
            }
            
            return state;
        }

        //System check if pending, useful for when the devices OFF or not responding
        public bool check_if_pending_config()
        {
            // This stays true from RefreshSettings until a CMD__CONFIGURATION reply is received.
            // No timeout is kept here, so a device that never answers leaves it true.
            return pending_config_request;
        }
        
        //System check if pending, useful for when the devices is not responding of certain requests
        public bool check_if_all_pending_RX_complete()
        {

            bool all_states_clear = true;
            // This scans every instance field of PendingStates and casts each to bool. A non-bool
            // field added to that struct would throw InvalidCastException here.
            var fields = typeof(PendingStates).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (var prop in fields)
            {
                // FieldInfo.GetValue boxes a copy of the struct, which is fine because the flags
                // are only read.
                if ((bool)prop.GetValue(pending_Rx_states))
                {
                    all_states_clear = false;
                }
            }
            
            return all_states_clear;
        }

        //System check if pending, useful for when the devices is not responding of certain requests
        public bool check_if_all_pending_TX_complete()
        {
            bool all_states_clear = true;
            // Same scan as the Rx check. The same rule holds: PendingStates may contain only bool
            // fields.
            var fields = typeof(PendingStates).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (var prop in fields)
            {
                if ((bool)prop.GetValue(pending_Tx_states))
                {
                    all_states_clear = false;
                }
            }

            // True only when every Tx flag is clear, meaning every SET sent has been echoed back
            // at least as many times as it was sent.
            return all_states_clear;
        }

        /// <summary>
        /// The implicit values CURRENT = 0, SET = 1 and GET = 2 go on the wire as the type byte, so
        /// the order of these members must not change.
        /// </summary>
        enum APCommandType
        {
            CURRENT,
            SET,
            GET
        }

        /// <summary>
        /// Filled only by a CMD__CONFIGURATION reply and cleared by every reset. Fourteen flags
        /// come from two capability bytes.
        /// </summary>
        private struct AvailableConfigs
        {
            public bool MinVolPercentAvail;
            public bool ChimeVolPercentAvail;
            public bool AudioOverlayPercentAvail;
            
            public bool FrontChimeRetentionAvail;
            public bool RearChimeRetentionAvail;
            public bool ChimeRetentionAvail;
            public bool VoiceRetentionAvail;
            
            public bool eq3BandAvail;
            public bool eq1BandAvail;
            public bool CenterChVolumePercentAvail;

            public bool eq2BandAvail;
            public bool HandsFreeVolumeAvail;
            public bool FrontChimeVolumePercentAvail;
            public bool RearChimeVolumePercentAvail;

        }

        //Values of the AmpPro Configurable options
        public struct CurrentValues
        {
            /// <summary>
            /// These are zero until the first reply arrives, so a byte of 0, false, FREQ_NONE or
            /// Q_INVALID can also mean the value has not been received yet.
            /// </summary>
            public byte Min_Volume_Percent;
            public byte Chime_Volume_Percent;
            public byte Audio_Overlay_Percent;
            public byte Center_Channel_Volume_Percent;

            public bool Front_Chimes_Enabled;
            public bool Rear_Chimes_Enabled;
            public bool Voice_Retention_Enabled;
            public bool Chimes_Enabled;
            
            public bool Eq3Band_Enabled;
            
            public EqFreq Eq3Band_Bass_Freq;
            public EqQFactor Eq3Band_Bass_Q;

            public EqFreq Eq3Band_Mid_Freq;
            public EqQFactor Eq3Band_Mid_Q;

            public EqFreq Eq3Band_Treb_Freq;
            public EqQFactor Eq3Band_Treb_Q;

            public byte HandsFreeVolume_adjust_Percent;
            public byte FrontChimeVolume_adjust_Percent;
            public byte RearChimeVolume_adjust_Percent;
        }

        //Number of changes sent for each option that are still waiting for a reply
        public struct PendingChangeCount
        {
            
            /// <summary>
            /// Each SET increments its count and each echoed reply decrements it. Only a value of
            /// zero clears the matching Tx flag.
            /// </summary>
            public int Min_Volume_Percent;
            public int Chime_Volume_Percent;
            public int Audio_Overlay_Percent;
            public int Center_Channel_Volume_Percent;

            public int Front_Chimes_Enabled;
            public int Rear_Chimes_Enabled;
            public int Voice_Retention_Enabled;
            public int Chimes_Enabled;
            
            public int Eq3Band_Enabled;
            
            public int Eq3Band_Bass_Freq;
            public int Eq3Band_Bass_Q;

            public int Eq3Band_Mid_Freq;
            public int Eq3Band_Mid_Q;

            public int Eq3Band_Treb_Freq;
            public int Eq3Band_Treb_Q;

            public int HandsFreeVolume_adjust_Percent;
            public int FrontChimeVolume_adjust_Percent;
            public int RearChimeVolume_adjust_Percent;

        }

        //Pending flag for each option
        public struct PendingStates
        {
            /// <summary>
            /// Only bool fields may be declared here, because the pending-complete checks cast
            /// every field to bool.
            /// </summary>
            public bool Min_Volume_Percent;
            public bool Chime_Volume_Percent;
            public bool Audio_Overlay_Percent;
            public bool Center_Channel_Volume_Percent;

            public bool Front_Chimes_Enabled;
            public bool Rear_Chimes_Enabled;
            public bool Voice_Retention_Enabled;
            public bool Chimes_Enabled;
            
            public bool Eq3Band_Enabled;
            
            public bool Eq3Band_Bass_Freq;
            public bool Eq3Band_Bass_Q;

            public bool Eq3Band_Mid_Freq;
            public bool Eq3Band_Mid_Q;

            public bool Eq3Band_Treb_Freq;
            public bool Eq3Band_Treb_Q;

            public bool HandsFreeVolume_adjust_Percent;
            public bool FrontChimeVolume_adjust_Percent;
            public bool RearChimeVolume_adjust_Percent;


        }
    }
}
