// Stand-in for the TextMesh Pro plugin (namespace TMPro): TextMeshPro, TextContainer, TMP_FontAsset,
// TMP_Glyph, TMPro_EventManager, FontStyles and TextAlignmentOptions. Nothing is drawn: the text
// keeps its text, colour and settings, and its bounds are worked out plainly from the text's
// lines and length and the font size. Setting the text raises TEXT_CHANGED_EVENT.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
	[Flags]
	public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }

	public enum TextAlignmentOptions { TopLeft, Top, Left, Center }

	public class TMP_Glyph
	{
	}

	public class TMP_FontAsset : ScriptableObject
	{
		public Material material;
		public Dictionary<int, TMP_Glyph> characterDictionary = new Dictionary<int, TMP_Glyph>();
	}

	/// <summary>The text's layout box.</summary>
	public class TextContainer : MonoBehaviour
	{
		public float width = 20f;
	}

	public class FastAction<A>
	{
		private readonly List<Action<A>> _actions = new List<Action<A>>();

		public void Add(Action<A> action) { _actions.Add(action); }

		public void Remove(Action<A> action) { _actions.Remove(action); }

		public void Call(A a)
		{
			foreach (var action in _actions.ToArray())
				action(a);
		}
	}

	public static class TMPro_EventManager
	{
		public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
	}

	[RequireComponent(typeof(MeshRenderer), typeof(TextContainer))]
	public class TextMeshPro : MonoBehaviour
	{
		// Line height in world units per point of font size, and a character's mean width per line height.
		private const float kLineHeightPerPoint = 0.1f, kCharWidthPerLine = 0.5f;
		private static readonly Regex RichTextTag = new Regex("<[^>]*>");

		[SerializeField] private string _text = string.Empty;
		[SerializeField] private Color _color = Color.white;
		[SerializeField] private float _fontSize = 36f;
		[SerializeField] private float _fontSizeMin = 18f;
		[SerializeField] private float _fontSizeMax = 72f;
		[SerializeField] private bool _enableAutoSizing;
		[SerializeField] private float _characterSpacing;
		[SerializeField] private float _lineSpacing;
		[SerializeField] private int _maxVisibleCharacters = 99999;
		[SerializeField] private FontStyles _fontStyle;
		[SerializeField] private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
		[SerializeField] private TMP_FontAsset _font;
		[SerializeField] private Material _sharedMaterial;
		private Material _instanceMaterial;

		public string text
		{
			get { return _text; }
			set
			{
				if (_text == value)
					return;
				_text = value ?? string.Empty;
				TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
			}
		}

		public Color color { get { return _color; } set { _color = value; } }
		public float alpha { get { return _color.a; } set { _color.a = value; } }
		public float fontSize { get { return _fontSize; } set { _fontSize = value; } }
		public float fontSizeMin { get { return _fontSizeMin; } set { _fontSizeMin = value; } }
		public float fontSizeMax { get { return _fontSizeMax; } set { _fontSizeMax = value; } }
		public bool enableAutoSizing { get { return _enableAutoSizing; } set { _enableAutoSizing = value; } }
		public float characterSpacing { get { return _characterSpacing; } set { _characterSpacing = value; } }
		public float lineSpacing { get { return _lineSpacing; } set { _lineSpacing = value; } }
		public int maxVisibleCharacters { get { return _maxVisibleCharacters; } set { _maxVisibleCharacters = value; } }
		public FontStyles fontStyle { get { return _fontStyle; } set { _fontStyle = value; } }
		public TextAlignmentOptions alignment { get { return _alignment; } set { _alignment = value; } }
		public TMP_FontAsset font { get { return _font; } set { _font = value; } }
		public Transform rectTransform { get { return transform; } }
		public new Renderer renderer { get { return GetComponent<Renderer>(); } }

		/// <summary>The material the text is drawn with, shared with other texts of its font.</summary>
		public Material fontSharedMaterial
		{
			get
			{
				if (_sharedMaterial == null)
					_sharedMaterial = _font != null && _font.material != null ? _font.material : new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Default Material" };
				return _sharedMaterial;
			}
			set { _sharedMaterial = value; _instanceMaterial = null; }
		}

		/// <summary>This text's own copy of the shared material, made on first use.</summary>
		public Material fontMaterial
		{
			get
			{
				if (_instanceMaterial == null)
				{
					_instanceMaterial = new Material(fontSharedMaterial);
					_instanceMaterial.name = fontSharedMaterial.name + " (Instance)";
				}
				return _instanceMaterial;
			}
		}

		/// <summary>Local bounds of the laid-out text, centred on the object.</summary>
		public Bounds bounds
		{
			get
			{
				string[] lines = RichTextTag.Replace(_text, string.Empty).Split('\n');
				int longest = 0;
				foreach (string line in lines)
					longest = Math.Max(longest, line.Length);
				float lineHeight = _fontSize * kLineHeightPerPoint;
				float width = longest * (lineHeight * kCharWidthPerLine + _characterSpacing * 0.01f * lineHeight);
				float height = string.IsNullOrEmpty(_text) ? 0f : lines.Length * lineHeight + (lines.Length - 1) * _lineSpacing * 0.01f * lineHeight;
				return new Bounds(Vector3.zero, new Vector3(width, height, 0f));
			}
		}

		// The mesh is not built here; its bounds are worked out from the text when read.
		public void ForceMeshUpdate() { }
	}
}
