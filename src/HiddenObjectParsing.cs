/*
 * Declares string constants for named in-game layout elements, each holding its own identifier as
 * text. The comments split them into hidden object layouts that are not relevant and ones that
 * are. When Unity starts the component, Start hands control to ParseLayout.
 */
using UnityEngine;
using Unicorn;

public class HiddenObjectParsing : MonoBehaviour {
	
	//------------------------------------------------------------------------
	//Non-relevant hidden object layouts
	//------------------------------------------------------------------------
	const string Ingame_Score_Box_Png			= "Ingame_Score_Box_Png";
	/// <summary>
	/// Each value spells its constant's name exactly, so a layout name read at runtime can be
	/// compared against these strings.
	/// </summary>
	const string Ingame_Hint_Shadow_Png			= "Ingame_Hint_Shadow_Png";
	const string Ingame_Hint_Amulet_Png			= "Ingame_Hint_Amulet_Png";
	const string Ingame_Hint_Glow_1_Png			= "Ingame_Hint_Glow_1_Png";
	const string Ingame_Boost_Btn1_Png			= "Ingame_Boost_Btn1_Png";
	const string Ingame_Boost_BtnIcon1_Png		= "Ingame_Boost_BtnIcon1_Png";
	const string Ingame_Boost_Btn2_Png			= "Ingame_Boost_Btn2_Png";
	const string Ingame_Boost_BtnIcon2_Png		= "Ingame_Boost_BtnIcon2_Png";
    const string Ingame_Item_Num2_Font          = "Ingame_Item_Num2_Font";
	const string Ingame_Item_Num1_Font			= "Ingame_Item_Num1_Font";
	const string Ingame_Item_of_Font			= "Ingame_Item_of_Font";
	const string Ingame_Item_Items_Font 		= "Ingame_Item_Items_Font";
	const string Ingame_Time_Num_Font			= "Ingame_Time_Num_Font";
	const string Ingame_Time_Name_Font 			= "Ingame_Time_Name_Font";
	const string Ingame_Option4_font			= "Ingame_Option4_font";
	const string Ingame_Option3_font			= "Ingame_Option3_font";
	const string Ingame_Option2_font			= "Ingame_Option2_font";
	const string Ingame_Option1_font			= "Ingame_Option1_font";
	const string Ingame_Combo_BadgeUnlit_Png	= "Ingame_Combo_BadgeUnlit_Png";
	const string Ingame_Combo_BadgeLit_Png 		= "Ingame_Combo_BadgeLit_Png";
	
	//------------------------------------------------------------------------
	//Relevant hidden object layouts
	//------------------------------------------------------------------------
	const string Ingame_Box_Png					= "Ingame_Box_Png";
	/// <summary>
	/// The four numbered option images and the unnumbered Ingame_Options_Png are kept as separate
	/// names.
	/// </summary>
	const string Ingame_Options_1_Png			= "Ingame_Options_1_Png";
	const string Ingame_Options_2_Png			= "Ingame_Options_2_Png";
	const string Ingame_Options_3_Png			= "Ingame_Options_3_Png";
	const string Ingame_Options_4_Png			= "Ingame_Options_4_Png"; 
	const string Ingame_Score_Num_Font          = "Ingame_Score_Num_Font";
	const string Ingame_Score_Name_Font         = "Ingame_Score_Name_Font";
	const string Ingame_Options_Png             = "Ingame_Options_Png";
	const string Ingame_Combo_Highlight_Png		= "Ingame_Combo_Highlight_Png";

	// Use this for initialization
	void Start () {
		// Runs once, before the component's first Update, so layout parsing happens at scene
		// start.
		ParseLayout();
	}
	
	void ParseLayout()
	{
	}
}
