namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to the Dutch texts in StringResources.resx, looked up in Culture.
    /// </summary>
    public class StringResources
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager(
                "Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties.StringResources", typeof(StringResources).Assembly);

        /// <summary>
        /// The culture for every lookup; null means the current UI culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        public static string CopyCardDisplayName => ResourceManager.GetString("CopyCardDisplayName", Culture);

        public static string btn_copied => ResourceManager.GetString("btn_copied", Culture);

        public static string btn_copy => ResourceManager.GetString("btn_copy", Culture);

        public static string cpt_stop_copy_card => ResourceManager.GetString("cpt_stop_copy_card", Culture);

        public static string lbl_application_smartcard_access => ResourceManager.GetString("lbl_application_smartcard_access", Culture);

        public static string lbl_incorrect_pins => ResourceManager.GetString("lbl_incorrect_pins", Culture);

        public static string lbl_insert_uzi => ResourceManager.GetString("lbl_insert_uzi", Culture);

        public static string lbl_invalid_birthdate => ResourceManager.GetString("lbl_invalid_birthdate", Culture);

        public static string lbl_invalid_non_uzi_card => ResourceManager.GetString("lbl_invalid_non_uzi_card", Culture);

        public static string lbl_invalid_pin => ResourceManager.GetString("lbl_invalid_pin", Culture);

        public static string lbl_mnon_card => ResourceManager.GetString("lbl_mnon_card", Culture);

        public static string lbl_non_empty_cyroro_smartcard => ResourceManager.GetString("lbl_non_empty_cyroro_smartcard", Culture);

        public static string lbl_non_repudiation_pincode_info => ResourceManager.GetString("lbl_non_repudiation_pincode_info", Culture);

        public static string lbl_not_a_cyroro_smartcard => ResourceManager.GetString("lbl_not_a_cyroro_smartcard", Culture);

        public static string lbl_stop_copy_card => ResourceManager.GetString("lbl_stop_copy_card", Culture);

        public static string lbl_zorgverlener_card => ResourceManager.GetString("lbl_zorgverlener_card", Culture);

        public static string msg_already_enrolled => ResourceManager.GetString("msg_already_enrolled", Culture);

        public static string msg_bluex_exception => ResourceManager.GetString("msg_bluex_exception", Culture);

        public static string msg_busy_personalizing => ResourceManager.GetString("msg_busy_personalizing", Culture);

        public static string msg_busy_registering => ResourceManager.GetString("msg_busy_registering", Culture);

        public static string msg_card_removed_error => ResourceManager.GetString("msg_card_removed_error", Culture);

        public static string msg_certificate_warning_aftervalidtimespan => ResourceManager.GetString("msg_certificate_warning_aftervalidtimespan", Culture);

        public static string msg_certificate_warning_beforevalidtimespan => ResourceManager.GetString("msg_certificate_warning_beforevalidtimespan", Culture);

        public static string msg_certificate_warning_revoked => ResourceManager.GetString("msg_certificate_warning_revoked", Culture);

        public static string msg_copycard_incorrect_pin_0_remaining => ResourceManager.GetString("msg_copycard_incorrect_pin_0_remaining", Culture);

        public static string msg_copycard_incorrect_pin_1_remaining => ResourceManager.GetString("msg_copycard_incorrect_pin_1_remaining", Culture);

        public static string msg_copycard_incorrect_pin_2_remaining => ResourceManager.GetString("msg_copycard_incorrect_pin_2_remaining", Culture);

        public static string msg_domain_not_found => ResourceManager.GetString("msg_domain_not_found", Culture);

        public static string msg_failed_enrolment_error => ResourceManager.GetString("msg_failed_enrolment_error", Culture);

        public static string msg_incorrect_pin_entry_1_remaining => ResourceManager.GetString("msg_incorrect_pin_entry_1_remaining", Culture);

        public static string msg_incorrect_pin_entry_2_remaining => ResourceManager.GetString("msg_incorrect_pin_entry_2_remaining", Culture);

        public static string msg_incorrect_pin_entry_blocked => ResourceManager.GetString("msg_incorrect_pin_entry_blocked", Culture);

        public static string msg_login => ResourceManager.GetString("msg_login", Culture);

        public static string msg_no_internet => ResourceManager.GetString("msg_no_internet", Culture);

        public static string msg_nonce_information_nottrusted => ResourceManager.GetString("msg_nonce_information_nottrusted", Culture);

        public static string msg_nonce_information_trusted => ResourceManager.GetString("msg_nonce_information_trusted", Culture);

        public static string msg_tls_error => ResourceManager.GetString("msg_tls_error", Culture);

        public static string btn_accept => ResourceManager.GetString("btn_accept", Culture);

        public static string btn_back => ResourceManager.GetString("btn_back", Culture);

        public static string btn_cancel => ResourceManager.GetString("btn_cancel", Culture);

        public static string btn_change => ResourceManager.GetString("btn_change", Culture);

        public static string btn_close => ResourceManager.GetString("btn_close", Culture);

        public static string btn_confirm => ResourceManager.GetString("btn_confirm", Culture);

        public static string btn_finish => ResourceManager.GetString("btn_finish", Culture);

        public static string btn_login => ResourceManager.GetString("btn_login", Culture);

        public static string btn_next => ResourceManager.GetString("btn_next", Culture);

        public static string btn_reject => ResourceManager.GetString("btn_reject", Culture);

        public static string btn_save => ResourceManager.GetString("btn_save", Culture);

        public static string btn_sign => ResourceManager.GetString("btn_sign", Culture);

        public static string btn_update => ResourceManager.GetString("btn_update", Culture);

        public static string lbl_confirm_birthdate => ResourceManager.GetString("lbl_confirm_birthdate", Culture);

        public static string lbl_confirm_new_pin => ResourceManager.GetString("lbl_confirm_new_pin", Culture);

        public static string lbl_confirm_puk => ResourceManager.GetString("lbl_confirm_puk", Culture);

        public static string lbl_enter_pin => ResourceManager.GetString("lbl_enter_pin", Culture);

        public static string lbl_finished => ResourceManager.GetString("lbl_finished", Culture);

        public static string lbl_insert_new_card => ResourceManager.GetString("lbl_insert_new_card", Culture);

        public static string lbl_missing_organization => ResourceManager.GetString("lbl_missing_organization", Culture);

        public static string lbl_new_pin => ResourceManager.GetString("lbl_new_pin", Culture);

        public static string lbl_non_repudiation_pincode => ResourceManager.GetString("lbl_non_repudiation_pincode", Culture);

        public static string lbl_provide_birthdate => ResourceManager.GetString("lbl_provide_birthdate", Culture);

        public static string lbl_puk => ResourceManager.GetString("lbl_puk", Culture);

        public static string lbl_show_puk => ResourceManager.GetString("lbl_show_puk", Culture);

        public static string lbl_username => ResourceManager.GetString("lbl_username", Culture);

    }
}
