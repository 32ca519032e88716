/*
 * Wraps the amplifier's USB link for a user interface. A UsbComm is created with UsbUpdate as its
 * callback, and UsbUpdate routes connection events and data messages to a single AP4Options object
 * held in Modules, while AvailModules records which modules are usable. The UI reads and writes
 * option values through GetValue and SetValue by integer key, which is cast to an AP4 command key,
 * and learns of changes through APUpdate delegates. An accepted data message that reaches no
 * delegate leaves pending_ui_update set, and RegisterUIUpdateDelegate replays it. APBase supplies
 * Send, which builds the outbound buffer for UsbComm.
 */
using static AmpPRODev.AmpPRODevice;

namespace AmpPRODev
{
    /**
     * @class   AmpPRODevice
     *
     * @brief   A device level API class for interfacing the AmpPro SW.
     */
    public class AmpPRODevice : APBase
    {
        /// <summary>
        /// Modules the device can expose; AP4OptionsMod is the only member, and AvailModules holds
        /// those usable in the current connection.
        /// </summary>
        public enum APModules
        {
            AP4OptionsMod,
        }

        /// <summary>
        /// Holds one object per module; because Modules is a struct field of the device, AP4 starts
        /// null until a connect, a data message or a constructor creates it.
        /// </summary>
        private struct APModulesObj
        {
            public AP4Options AP4;
        }

        /// <summary>
        /// UI callback: mod names the module whose state moved, and type is the USB event byte (0
        /// for a connection change, 1 for a data message), passed through from UsbUpdate or
        /// replayed from pending_event_type.
        /// </summary>
        public delegate void APUpdate(APModules mod, byte type);

        /// <summary>
        /// The AP4 options that the Configure page reads and changes, each equal to the command
        /// key it stands for: a value is its GET key (its SET key is the value + 1), an
        /// availability its AVAIL key, and a list of choices its GET_AVAIL key.
        /// </summary>
        public enum AP4_Options_value_enum
        {
            MIN_VOL = AP4Options.AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_GET,
            MIN_VOL_ENABLED = AP4Options.AP4OptionsCommandKeys.AP4_MIN_VOL_PERCENT_AVAIL,
            CENTER_CH_VOL = AP4Options.AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOLUME_PERCENT_GET,
            CENTER_CH_VOL_ENABLED = AP4Options.AP4OptionsCommandKeys.AP4_CENTER_CHANNEL_VOL_PERCENT_AVAIL,
            chimes = AP4Options.AP4OptionsCommandKeys.AP4_CHIMES_ENABLE_GET,
            chimes_enabled = AP4Options.AP4OptionsCommandKeys.AP4_CHIME_RETENTION_AVAIL,
            Front_Chimes = AP4Options.AP4OptionsCommandKeys.AP4_FRONT_CHIME_ENABLE_GET,
            Front_Chimes_En = AP4Options.AP4OptionsCommandKeys.AP4_FRONT_CHIME_RETENTION_AVAIL,
            Rear_Chimes = AP4Options.AP4OptionsCommandKeys.AP4_REAR_CHIME_ENABLE_GET,
            Rear_Chimes_En = AP4Options.AP4OptionsCommandKeys.AP4_REAR_CHIME_RETENTION_AVAIL,
            output_chimes_vol = AP4Options.AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_GET,
            output_chimes_vol_enabled = AP4Options.AP4OptionsCommandKeys.AP4_CHIME_VOL_PERCENT_AVAIL,
            voice_retain = AP4Options.AP4OptionsCommandKeys.AP4_VOICE_RETENTION_ENABLE_GET,
            voice_retain_enabled = AP4Options.AP4OptionsCommandKeys.AP4_VOICE_RETENTION_AVAIL,
            audio_overlay_vol = AP4Options.AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_GET,
            audio_overlay_vol_enabled = AP4Options.AP4OptionsCommandKeys.AP4_AUDIO_OVERLAY_PERCENT_AVAIL,
            handsfree_vol = AP4Options.AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_GET,
            handsfree_vol_enabled = AP4Options.AP4OptionsCommandKeys.AP4_HANDSFREE_VOLUME_ADJUST_AVAIL,
            output_front_chimes_vol = AP4Options.AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_GET,
            output_chimes_adj_enabled = AP4Options.AP4OptionsCommandKeys.AP4_FRONT_CHIME_VOLUME_ADJUST_AVAIL,
            output_rear_chimes_vol = AP4Options.AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_GET,
            output_rear_chimes_vol_enabled = AP4Options.AP4OptionsCommandKeys.AP4_REAR_CHIME_VOLUME_ADJUST_AVAIL,
            EQ_3BAND = AP4Options.AP4OptionsCommandKeys.AP4_3BAND_EQ_AVAIL,
            EQ_2BAND_BASSTREB = AP4Options.AP4OptionsCommandKeys.AP4_2BAND_EQ_AVAIL,
            EQ_1BAND_BASS = AP4Options.AP4OptionsCommandKeys.AP4_1BAND_EQ_AVAIL,
            EQ_3BAND_EN = AP4Options.AP4OptionsCommandKeys.AP4_3BEQ_ENABLE_GET,
            EQ_3BAND_BASS_F = AP4Options.AP4OptionsCommandKeys.AP4_BASS_FREQ_GET,
            EQ_3BAND_BASS_Q = AP4Options.AP4OptionsCommandKeys.AP4_BASS_Q_FACTOR_GET,
            EQ_3BAND_MID_F = AP4Options.AP4OptionsCommandKeys.AP4_MID_FREQ_GET,
            EQ_3BAND_MID_Q = AP4Options.AP4OptionsCommandKeys.AP4_MID_Q_FACTOR_GET,
            EQ_3BAND_TREB_F = AP4Options.AP4OptionsCommandKeys.AP4_TREB_FREQ_GET,
            EQ_3BAND_TREB_Q = AP4Options.AP4OptionsCommandKeys.AP4_TREB_Q_FACTOR_GET,
            EQ_AVAIL_FREQS_BASS = AP4Options.AP4OptionsCommandKeys.AP4_GET_AVAIL_BASS_FREQ,
            EQ_AVAIL_FREQS_MID = AP4Options.AP4OptionsCommandKeys.AP4_GET_AVAIL_MID_FREQ,
            EQ_AVAIL_FREQS_TREB = AP4Options.AP4OptionsCommandKeys.AP4_GET_AVAIL_TREB_FREQ,
            EQ_AVAIL_Q_BASS = AP4Options.AP4OptionsCommandKeys.AP4_GET_AVAIL_BASS_Q,
            EQ_AVAIL_Q_MID = AP4Options.AP4OptionsCommandKeys.AP4_GET_AVAIL_MID_Q,
            EQ_AVAIL_Q_TREB = AP4Options.AP4OptionsCommandKeys.AP4_GET_AVAIL_TREB_Q,
        }

        private APModulesObj Modules;

        /// <summary>
        /// Filled on connect and on the first accepted data message, and emptied on disconnect;
        /// each connect event adds another AP4OptionsMod entry, which isModuleAvailable tolerates
        /// because it stops at the first match.
        /// </summary>
        private System.Collections.Generic.List<APModules> AvailModules;
        private APUpdate UiUpdate;
        /// <summary>
        /// Numbered 0 and 1 by declaration order; UsbUpdate compares these with the type byte from
        /// UsbComm, so the order must match what UsbComm sends.
        /// </summary>
        enum USB_event_Type { USB_CONNECTION_SYSTEM_EVENT, USB_DATA_MSG };
        /// <summary>
        /// Set when an accepted data message has not yet reached the UI, so that
        /// RegisterUIUpdateDelegate can replay it; cleared whenever an update is delivered or a
        /// connection event arrives.
        /// </summary>
        bool pending_ui_update;
        USB_event_Type pending_event_type;


        /**
         * @fn  public AmpPRODevice(APUpdate update)
         *
         * @brief   Constructor.
         * 
         * @param   update  The update.
         */
        public AmpPRODevice(APUpdate update)
        {

            AvailModules = new System.Collections.Generic.List<APModules>();

            UiUpdate += update;

            // The UsbComm instance is not stored; only the UsbUpdate callback handed to it ties it
            // to this object, and every later inbound event enters through UsbUpdate.
            new USB.UsbComm(UsbUpdate);

            // Handles a device that is already connected at construction: the AP4 object and its
            // availability are set up here without a UI callback and, unlike the connect event,
            // without checking for bootloader mode.
            if (USB.UsbComm.IsConnected())
            {
                //something was already connected, or we lost an update event somehow

                if (Modules.AP4 == null)
                {
                    Modules.AP4 = new AP4Options();
                    AvailModules.Add(APModules.AP4OptionsMod);

                    pending_ui_update = false;
                }

            }

        }

        /**
         * @fn  public AmpPRODevice()
         *
         * @brief   Default constructor.
         */
        public AmpPRODevice()
        {

            // Same setup as the other constructor, but with no UI delegate; updates reach a UI
            // only after RegisterUIUpdateDelegate adds one.
            AvailModules = new System.Collections.Generic.List<APModules>();

            new USB.UsbComm(UsbUpdate);

            if (USB.UsbComm.IsConnected())
            {
                //something was already connected, or we lost an update event somehow

                if (Modules.AP4 == null)
                {
                    Modules.AP4 = new AP4Options();
                    AvailModules.Add(APModules.AP4OptionsMod);

                    pending_ui_update = false;
                }

            }
        }


        /// <summary>
        /// Adds another delegate to the multicast UiUpdate, and earlier delegates stay subscribed.
        /// If a data message was accepted but never delivered, every delegate is then invoked once
        /// with AP4OptionsMod and the saved event type. The flag is cleared before the call, so the
        /// replay happens at most once.
        /// </summary>
        public void RegisterUIUpdateDelegate(APUpdate update)
        {
            UiUpdate += update;

            if (pending_ui_update)
            {
                pending_ui_update = false;
                //send to all modules...for now...
                UiUpdate(APModules.AP4OptionsMod, (byte)pending_event_type);
            }
        }

        /**
         * @fn  private void UsbUpdate(byte type, byte[] inData)
         *
         * @brief   Handles routing inbound USB traffic to the right object/module
         * 
         * @param   type    The type.
         * @param   inData  The received data.
         */
        private void UsbUpdate(byte type, byte[] inData)
        {
            //this function handles all inbound USB communications

            bool changes_available = false;
            // Connection events always report AP4OptionsMod.
            APModules mod = APModules.AP4OptionsMod;

            switch (type)
            {
                // inData[0] carries the connection state, and any nonzero value counts as
                // connected; inData must hold at least one byte for either event type.
                case (byte)USB_event_Type.USB_CONNECTION_SYSTEM_EVENT:
                    //there has been a change in connectivity

                    if (inData[0] > 0) //connected
                    {
                        // In bootloader mode the options module is neither created nor refreshed
                        // and is not added to AvailModules, but the UI is still notified below. On
                        // a reconnect the existing AP4 object is kept and refreshed rather than
                        // replaced.
                        if (USB.UsbComm.GetDeviceMode() != USB.UsbComm.DeviceMode.BOOTLOADER)
                        {
                            if (Modules.AP4 == null)
                            {
                                Modules.AP4 = new AP4Options();
                            }
                            else
                            {
                                Modules.AP4.RefreshSettings();
                            }

                            // add this module to the available modules list
                            AvailModules.Add(APModules.AP4OptionsMod);

                        }

                    }
                    else //disconnected
                    {
                        // Only availability is reset; Modules.AP4 keeps its object, so a later
                        // connect refreshes it.
                        AvailModules.Clear();
                    }

                    // A connection change discards any undelivered data update, and every
                    // connection event is sent to the UI with type 0 whenever a delegate exists.
                    pending_ui_update = false;

                    if (UiUpdate != null)
                    {
                        UiUpdate(mod, type);
                    }

                    break;

                case (byte)USB_event_Type.USB_DATA_MSG:
                    //raw data received, so process and then post an update.

                    if (inData[0] == 171) //the USB controller received a valid firmware request/response
                    {
                        // Only messages whose first byte is 171 get this far. The AP4 object is
                        // created on demand, so data can arrive before any connection event.
                        if (Modules.AP4 == null)
                        {
                            Modules.AP4 = new AP4Options();
                            AvailModules.Add(APModules.AP4OptionsMod);
                        }

                        // route the receive function to the correct module
                        mod = APModules.AP4OptionsMod;
                        // Receive returns whether any option changed. The pending flag is set
                        // either way, so the update is remembered even when no delegate is
                        // registered yet.
                        changes_available = Modules.AP4.Receive(inData);
                        pending_ui_update = true;
                        pending_event_type = (USB_event_Type)type;
                    }
                    else
                    {
                        break; //bootloader or corrupt messages are not handled here
                    }


                    // The UI is called only when Receive reported changes; otherwise the pending
                    // flag stays set for a later RegisterUIUpdateDelegate.
                    if (UiUpdate != null)
                    {
                        if (changes_available)
                        {
                            pending_ui_update = false;
                            UiUpdate(mod, type);
                        }
                    }



                    break;

                default:
                    //Unknown event type, just ignore
                    break;
            }
        }


        /// <summary>
        /// Linear scan of AvailModules; returns false before any connect and after a disconnect.
        /// </summary>
        public bool isModuleAvailable(APModules module)
        {
            bool available = false;

            foreach (APModules mod in AvailModules)
            {
                if (mod == module)
                {
                    available = true;
                    break;
                }
            }


            return available;
        }

        /// <summary>
        /// Returns null when the module is not AP4OptionsMod or no AP4 object exists yet. Otherwise
        /// key, for which an AP4_Options_value_enum value can be passed, is cast to an AP4 command
        /// key and looked up with a null second argument.
        /// </summary>
        public object GetValue(APModules module, int key)
        {
            object val = null;

            if (module == APModules.AP4OptionsMod)
            {
                if (Modules.AP4 != null)
                {
                    val = Modules.AP4.GetValue((AP4Options.AP4OptionsCommandKeys)key, null);
                }
            }

            return val;
        }

        /// <summary>
        /// Does nothing when the module is not AP4OptionsMod or no AP4 object exists; otherwise it
        /// forwards the key and value unchanged to the AP4 object.
        /// </summary>
        public void SetValue(APModules module, int key, object value)
        {
            if (module == APModules.AP4OptionsMod)
            {
                if (Modules.AP4 != null)
                {
                    Modules.AP4.SetValue((AP4Options.AP4OptionsCommandKeys)key, value);
                }
            }
        }

        /// <summary>
        /// The module argument is not used, and Modules.AP4 is dereferenced without a null check,
        /// so this method and the check_if_ methods below need the AP4 object to exist, after a
        /// connect or the first accepted data message.
        /// </summary>
        public bool Get_Tx_PendingState(APModules module, int key)
        {
            return Modules.AP4.Get_Tx_PendingState((AP4Options.AP4OptionsCommandKeys) key);
        }

        public bool Get_Rx_PendingState(APModules module, int key)
        {
            return Modules.AP4.Get_Rx_PendingState((AP4Options.AP4OptionsCommandKeys) key);
        }

        public bool check_if_pending_config()
        {
            return Modules.AP4.check_if_pending_config();
        }

        public bool check_if_all_pending_RX_complete()
        {
            return Modules.AP4.check_if_all_pending_RX_complete();
        }

        public bool check_if_all_pending_TX_complete()
        {
            return Modules.AP4.check_if_all_pending_TX_complete();
        }
    }


    public class APBase
    {
        /// <summary>
        /// Builds a buffer one byte longer than length and copies the first length bytes of payload
        /// into it, leaving the final byte zero. For example, length 4 gives a 5-byte package with
        /// bytes 0–3 from payload and byte 4 zero. A null payload returns without sending, and a
        /// payload shorter than length makes Array.Copy throw.
        /// </summary>
        public void Send(byte[] payload, byte length)
        {
            byte[] package = new byte[length + 1];

            if (payload is null)
            {
                return;
            }

            //send the package: the first length bytes of the payload
            System.Array.Copy(payload, package, length);
            USB.UsbComm.Send(package);
        }
    }
}
