// Stand-in for the Swrve analytics and messaging SDK for Unity (SwrveComponent, its SDK object and
// config, IapRewards, and Swrve.Messaging listeners and message format), beside the Swrve pieces that
// are in src/Swrve and src/ISwrveAssetController.cs: logs what it is sent (Debug.Log), sends nothing
// and shows no message.
using System.Collections.Generic;
using Swrve.Messaging;
using UnityEngine;

public class SwrveComponent : MonoBehaviour
{
	private static SwrveComponent s_instance;

	public static SwrveComponent Instance
	{
		get
		{
			if (s_instance == null)
			{
				GameObject go = new GameObject("SwrveComponent");
				DontDestroyOnLoad(go);
				s_instance = go.AddComponent<SwrveComponent>();
			}
			return s_instance;
		}
	}

	public SwrveConfig Config = new SwrveConfig();
	public SwrveSDK SDK = new SwrveSDK();

	private void Awake()
	{
		if (s_instance == null)
		{
			s_instance = this;
		}
	}

	public void Init(int appId, string apiKey)
	{
		SDK.Initialised = true;
		Debug.Log("Swrve init: app " + appId + ", user " + Config.UserId + ", language " + Config.Language);
	}
}

public class SwrveConfig
{
	public string UserId;
	public string Language;
	public string GCMPushNotificationTitle;
}

public class SwrveSDK
{
	public bool Initialised { get; internal set; }
	public bool EnableShowMessages { get; set; }
	/// <summary>
	/// Stored but never called here, since no message is ever shown.
	/// </summary>
	public ISwrveMessageListener GlobalMessageListener { get; set; }
	public ISwrveCustomButtonListener GlobalCustomButtonListener { get; set; }

	public void NamedEvent(string name, Dictionary<string, string> payload = null)
	{
		Debug.Log("Swrve event " + name + Describe(payload));
	}

	public void UserUpdate(Dictionary<string, string> attributes)
	{
		Debug.Log("Swrve user update" + Describe(attributes));
	}

	public void CurrencyGiven(string givenCurrency, double amount)
	{
		Debug.Log("Swrve currency given: " + amount + " " + givenCurrency);
	}

	public void Purchase(string item, string currency, int cost, int quantity)
	{
		Debug.Log("Swrve purchase: " + quantity + " x " + item + " for " + cost + " " + currency);
	}

	/// <summary>
	/// purchaseData and dataSignature go unused here, where the SDK would send them on for receipt
	/// validation.
	/// </summary>
	public void IapGooglePlay(string productId, double productPrice, string currency, IapRewards rewards, string purchaseData, string dataSignature)
	{
		Debug.Log("Swrve Google Play purchase: " + productId + " " + productPrice + " " + currency + rewards);
	}

	private static string Describe(Dictionary<string, string> values)
	{
		if (values == null)
		{
			return string.Empty;
		}
		List<string> pairs = new List<string>();
		foreach (KeyValuePair<string, string> pair in values)
		{
			pairs.Add(pair.Key + "=" + pair.Value);
		}
		return " {" + string.Join(", ", pairs.ToArray()) + "}";
	}
}

public class IapRewards
{
	private readonly List<string> _items = new List<string>();

	public void AddItem(string resourceName, long quantity)
	{
		_items.Add(quantity + " " + resourceName);
	}

	public override string ToString()
	{
		return " rewards [" + string.Join(", ", _items.ToArray()) + "]";
	}
}

namespace Swrve.Messaging
{
	public class SwrveMessageFormat
	{
	}

	public interface ISwrveMessageListener
	{
		void OnShow(SwrveMessageFormat format);
		void OnShowing(SwrveMessageFormat format);
		void OnDismiss(SwrveMessageFormat format);
	}

	public interface ISwrveCustomButtonListener
	{
		void OnAction(string customAction);
	}
}
