/*
 * Scene controller that, once initialised, starts the spell keyed "veraverto" from the loaded
 * spell data and only logs a message when the cast completes.
 */
using Rennelor;
using UnityEngine;
using CMS;

public class SpellCasting : Unicorn.SceneController
{
    [SerializeField]
    Spell _spell;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Init()
    {
        base.Init();
        _spell.Init(SpellComplete, MonoBehaviourSingleton<MainController>.Instance.CMSData.SpellsData["veraverto"]);
    }

    void SpellComplete()
    {
        Debug.Log("The spell is complete great");
    }
}
