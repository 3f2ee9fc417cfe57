/*
 * Fills a header's case number and star count texts. It also hands out the seal icon's position,
 * captured in Awake, together with the count text, so other code can aim effects at the star
 * counter.
 */
using UnityEngine;
using TMPro;

namespace Unicorn.Scenes.CaseHub
{
    internal class CommonHeader : MonoBehaviour
    {
        [SerializeField]
        private TextMeshPro caseNumberText;
        [SerializeField]
        private TextMeshPro sealCountText;
        [SerializeField]
        private Transform sealIcon;

        private Vector3 _sealPosition;

        private void Awake()
        {
            // Without a seal icon the stored position stays at Vector3.zero.
            if (sealIcon != null)
            {
                _sealPosition = sealIcon.position;
            }
        }

        public void InitCaseNumber(int caseNumber, CaseNumFormat caseNumFormat)
        {
            switch (caseNumFormat)
            {
                // Shows the localised label followed by a rich-text sized and coloured number
                // padded to three digits, so case 7 shows as #007.
                case CaseNumFormat.HashPadded:
                caseNumberText.text = Localisation.Localiser.Localise("case_hub_case_no_label") + " <size=2.8><#242A33FF>#" + string.Format("{0:D3}", caseNumber) + "</size>";
                break;

                case CaseNumFormat.Normal:
                caseNumberText.text = caseNumber.ToString();
                break;
                
                default:
                throw new System.Exception("Unhandled caseNumber format!");
            }

            // Runs after the text is set for either handled format; an unhandled format throws
            // before reaching it.
            Localisation.Localiser.ReassignMeshMaterial(caseNumberText);
        }

        public void InitStarCount(int starCount)
        {
            sealCountText.text = starCount.ToString();
        }

        public CurrencyLocation GetStarsLocation()
        {
            return new CurrencyLocation()
            {
                _pos = _sealPosition,
                _text = sealCountText
            };
        }

        public enum CaseNumFormat
        {
            HashPadded,
            Normal
        }
    }
}
