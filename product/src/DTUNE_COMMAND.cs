namespace product
{
	/// <summary>
	/// Commands that DTune can send directly to My Display
	/// </summary>
	public enum DTUNE_COMMAND : uint
	{
		/// <summary>
		/// Invalid
		/// </summary>
		NOT_SET = 0,
		/// <summary>
		/// My Display About Box
		/// </summary>
		WM_DTUNE_RALRALOR_MY_DISPLAY_ABOUT = 44257,
		/// <summary>
		/// My Display Show
		/// </summary>
		WM_DTUNE_RALRALOR_MY_DISPLAY_SHOW = 44258,
		/// <summary>
		/// Switch DispMode (wParam contains the sub-command to enter Dual, ICC or NI)
		/// </summary>
		WM_DTUNE_RALRALOR_MY_DISPLAY_VIEWMODE = 44259
	}
}
