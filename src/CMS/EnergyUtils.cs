/*
 * Sizes energy grants from the loaded energy settings and the user's current energy.
 */
using Rennelor;
using System;
using UnityEngine;

namespace CMS
{
	public static class EnergyUtils
	{
		public static int ClampEnergyDeltaToHardCap(int delta)
		{
            int energyHardCap = MainController.Instance.CMSData.EnergySettings.HardCap;
		    // The result goes negative when current energy is already above the hard cap, e.g. cap
		    // 100, energy 120 and delta 5 give -20.
		    return Math.Min(delta, energyHardCap - MainController.Instance.User.CurrentEnergy);
		}

        public static int GetEnergyDeltaToMaximiseEnergy()
        {
            int maxEnergy = MainController.Instance.CMSData.EnergySettings.MaxEnergy;
            // Floored at zero, unlike the hard cap clamp above, so a user at or over max gets 0.
            return Mathf.Max(0, maxEnergy - MainController.Instance.User.CurrentEnergy);
        }
	}
}
