/*
 * Fills five text fields with one account's progress: the case count through a localised format
 * string, the time in the culture's general short date and time pattern, and the currencies and
 * energy as plain numbers.
 */
using System;

using Rennelor;

using UnityEngine;
using Localisation;
using CMS;
using Unicorn;

using TMPro;

using Unicorn.Gateway.Api.Dto;
using Unicorn.UI;

// ===== AccountClashData.cs =====
public class AccountClashData:MonoBehaviour
{
	[SerializeField] TextMeshPro Beasts;
	[SerializeField] TextMeshPro Time;
	[SerializeField] TextMeshPro Sc;
	[SerializeField] TextMeshPro Hc;
	[SerializeField] TextMeshPro Energy;

	public void Init(int cases, DateTime time, int sc, int hc, int energy)
	{
		string casesKey = Localiser.Localise("case_hub_case_number");
		Beasts.text = string.Format(casesKey, cases);
		Time.text = string.Format(Locale.Culture, "{0:g}", time);
		Sc.text = string.Format("{0}", sc);
		Hc.text = string.Format("{0}", hc);
		Energy.text = string.Format("{0}", energy);
	}
}
