namespace Localisation
{
	/// <summary>
	/// Ids of the strings that code looks up by name, for Localiser.Localise.
	/// </summary>
	public static class LocString
	{
		public const string Button_Ok = "button_ok";
		public const string CMS_Update_donwloading = "cms_update_donwloading";
		public const string CMS_Update_required_failed = "cms_update_required_failed";
		public const string Download_case_assets_complete_message = "download_case_assets_complete_message";
		public const string Download_case_assets_in_progress_message = "download_case_assets_in_progress_message";
		public const string Download_case_assets_title = "download_case_assets_title";
		public const string Percentage_completion = "percentage_completion";
	}
}
