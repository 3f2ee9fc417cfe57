/*
 * Stores inspector-set case button fields and a tk2d sprite collection for a map section; no
 * behaviour.
 */
using System;
using Rennelor;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Scenes.CaseSelect
{
    public class MapSection : MonoBehaviour
    {
        [SerializeField]
        public CaseSelectButtonSerializedFields[] CaseButtons;

        [SerializeField]
        public tk2dSpriteCollectionData SpriteCollection;
    }
}
