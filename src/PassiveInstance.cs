/*
 * An Effect that carries a passive id; new instances are marked untimed.
 */
using UnityEngine;
using MoonSharp.Interpreter;

[System.Serializable]
[SerializeAll]

public class PassiveInstance : Effect
{
    public AbilityUtility.PassiveEnum id;



    public PassiveInstance() : base()
    {
        isTimed = false;
    }

   

}
