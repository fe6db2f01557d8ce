/*
 * Plays a sound event on entry, with one parameter value when parameterName is set.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WhereAmI.Triggers;

[CustomEntity("WhereAmI/PlaySoundTrigger")]
public class PlaySoundTrigger : Trigger
{
    readonly string EventName;
    readonly string ParameterName;
    readonly float ParameterValue;

    readonly bool OneUse;
    readonly bool OnlyOnce;
    readonly EntityID Id;

    /// <summary>
    /// Kept per instance, so oneUse blocks repeats only until the room reloads and a new trigger is
    /// built.
    /// </summary>
    private bool Activated;

    public PlaySoundTrigger(EntityData data, Vector2 offset, EntityID entityId) : base(data, offset)
    {
        EventName = data.String("eventName", "");
        ParameterName = data.String("parameterName", "");
        ParameterValue = data.Float("parameterValue", 0);
        
        OneUse = data.Bool("oneUse", false);
        OnlyOnce = data.Bool("onlyOnce", false);
        
        Id = entityId;
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        if (Scene is not Level level)
            return;
        
        if(Activated && OneUse)
            return;

        Activated = true;
        
        if (ParameterName != "")
            Audio.Play(EventName, ParameterName, ParameterValue);
        else
            Audio.Play(EventName);
        
        if (OnlyOnce)
        {
            // onlyOnce adds the entity ID to Session.DoNotLoad, so the trigger is not created
            // again for the rest of the session. It also sets a matching flag prefixed with
            // DoNotLoad.
            level.Session.SetFlag("DoNotLoad" + Id);
            level.Session.DoNotLoad.Add(Id);
        }
    }
}
