/*
 * Builds a touch-driving canvas inside the screen's safe area, with a steering rail and item,
 * drift, brake, look-back, pause and respawn buttons, each given a second layout for portrait.
 * Create wires every field, so the component only works when made through it. Each frame Update
 * copies the rail value and button holds into the touch input source, while game code changes what
 * is shown through ShowItem, SetMirror, ShowRespawn and Spotlight and listens for pause and
 * respawn through the events. OnDestroy releases the input source.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RdInput=ZaltaRel.Input;
namespace ZaltaRel.UI { public sealed class TouchDriveControls:MonoBehaviour { public enum Spot{None,Drift,Item}
/// <summary>
/// Both fire colours share one hue and differ only in alpha, so the item button looks solid when an
/// item is held and faint when empty.
/// </summary>
static readonly Color FireReady=new Color(1,.32f,.62f,.62f); static readonly Color FireEmpty=new Color(1,.32f,.62f,.2f);
/// <summary>
/// The fields ending in Was hold the last value written to the input source, so Update writes only
/// on a change: holding brake for many frames sets Brake true once and false once on release.
/// </summary>
RdInput.TouchInputSource _input; TouchSteer _steer; TouchButton _fire; TouchButton _drift; TouchButton _brake; TouchButton _back; TouchButton _respawn; RawImage _mirror; Image _ammoBadge; TextMeshProUGUI _ammo; bool _brakeWas; bool _fireWas; bool _driftWas; bool _backWas; float _steerWas;
/// <summary>
/// A null icon means no item, giving the empty icon, the generic label and the faint colour. The
/// badge shows only with an item and more than one use, so ammo 3 shows "×3" and ammo 1 hides it,
/// leaving the old text unseen. SetMirror with a texture shows the rear view in place of the
/// look-back icon, and with null restores the icon.
/// </summary>
public event Action PausePressed; public event Action RespawnPressed; public void ShowItem(Sprite icon,string name,int ammo){ bool has=icon!=null; _fire.Icon.sprite=has?icon:UiIcons.For(UiIcon.ItemEmpty); _fire.Label.text=has?name:"Objet"; _fire.SetIdleColor(has?FireReady:FireEmpty); _ammoBadge.gameObject.SetActive(has&&ammo>1); if(ammo>1)_ammo.text=string.Format("×{0}",ammo); } public void SetMirror(Texture view){_mirror.texture=view;_mirror.enabled=view!=null;_back.Icon.enabled=view==null;} public bool ShowsMirror=>_mirror!=null&&_mirror.enabled&&_mirror.texture!=null; public Sprite ShownItem=>_fire.Icon.sprite;
/// <summary>See <see cref="DevAlwaysShowRespawn"/>.</summary>
public void ShowRespawn(bool visible){visible|=DevAlwaysShowRespawn;if(_respawn!=null&&_respawn.gameObject.activeSelf!=visible)_respawn.gameObject.SetActive(visible);} public static TouchDriveControls Create(Transform parent,RdInput.TouchInputSource input){Canvas canvas=UiFactory.Canvas("Commandes tactiles",15,parent,true);Transform inset=SafeArea.Fit(canvas.transform);TouchDriveControls controls=canvas.gameObject.AddComponent<TouchDriveControls>();controls._input=input;controls._steer=TouchSteer.Create(inset,new Vector2(0,0),new Vector2(.42f,.6f)).Portrait(new Vector2(0,0),new Vector2(1,.3f)); Color driftColor=new Color(.25f,.85f,1,.5f);Color buttonColor=new Color(.08f,.06f,.14f,.45f); controls._fire=TouchButton.Create(inset,"Objet",new Vector2(.84f,.33f),new Vector2(.98f,.6f),FireEmpty,40,UiIcon.ItemEmpty).Portrait(new Vector2(.74f,.165f),new Vector2(.97f,.295f));controls._ammoBadge=UiFactory.Round(UiFactory.Panel("Munitions",controls._fire.transform,new Vector2(.62f,.72f),new Vector2(1.05f,1.04f),new Color(.1f,.08f,.16f,.9f)),30);controls._ammo=UiFactory.Text("Nombre",controls._ammoBadge.transform,"",34,TextAlignmentOptions.Center,Vector2.zero,Vector2.one,Color.white);controls._ammoBadge.gameObject.SetActive(false); controls._drift=TouchButton.Create(inset,"Dérapage",new Vector2(.84f,.04f),new Vector2(.98f,.3f),driftColor,40,UiIcon.Drift).Portrait(new Vector2(.74f,.02f),new Vector2(.97f,.15f));controls._brake=TouchButton.Create(inset,"Frein",new Vector2(.69f,.04f),new Vector2(.82f,.3f),buttonColor,40,UiIcon.Brake).Portrait(new Vector2(.56f,.02f),new Vector2(.72f,.105f));controls._back=TouchButton.Create(inset,"",new Vector2(.775f,.765f),new Vector2(.985f,.975f),new Color(.08f,.06f,.14f,.85f),40,UiIcon.LookBack).Portrait(new Vector2(.6f,.835f),new Vector2(.97f,.92f));controls._mirror=UiFactory.Rect("Vue arrière",controls._back.transform,new Vector2(.03f,.05f),new Vector2(.97f,.95f)).gameObject.AddComponent<RawImage>();controls._mirror.raycastTarget=false;controls._mirror.uvRect=new Rect(1,0,-1,1);controls._mirror.enabled=false; TouchButton.Create(inset,"",new Vector2(.625f,.88f),new Vector2(.685f,.98f),buttonColor,36,UiIcon.Pause).Portrait(new Vector2(.86f,.93f),new Vector2(.97f,.985f)).Pressed+=()=>controls.PausePressed?.Invoke(); controls._respawn=TouchButton.Create(inset,"Remettre dans le bon sens",new Vector2(.38f,.58f),new Vector2(.62f,.78f),new Color(1,.8f,.2f,.6f),40,UiIcon.Respawn).Portrait(new Vector2(.2f,.47f),new Vector2(.8f,.56f));controls._respawn.Pressed+=()=>controls.RespawnPressed?.Invoke();controls._respawn.gameObject.SetActive(false);return controls;}
/// <summary>
/// Keeps the respawn button visible whatever ShowRespawn is asked.
/// </summary>
public static bool DevAlwaysShowRespawn;
/// <summary>Pulses the given control to draw the player's attention to it.</summary>
public void Spotlight(Spot spot){TouchButton target=spot==Spot.Item?_fire:spot==Spot.Drift?_drift:null;if(target==_spotted)return;if(_spotted!=null)_spotted.transform.localScale=Vector3.one;_spotted=target;} TouchButton _spotted;
/// <summary>
/// Any spotted button that is not drift reads as Item, which holds because Spotlight only ever
/// stores the fire or drift button.
/// </summary>
public Spot Spotted=>_spotted==null?Spot.None:_spotted==_drift?Spot.Drift:Spot.Item;
/// <summary>
/// The pulse scales between 1.0 and 1.12 on unscaled time, so it keeps going while the game is
/// paused; Spotlight resets the previous button's scale to one. The null check in OnDestroy covers
/// a component that never received an input source.
/// </summary>
void Update(){ if(_spotted!=null) _spotted.transform.localScale=Vector3.one*(1.06f+.06f*Mathf.Sin(Time.unscaledTime*9)); if(_steer.Value!=_steerWas)_input.Steer=_steerWas=_steer.Value; if(_fire.IsHeld!=_fireWas)_input.Fire=_fireWas=_fire.IsHeld; if(_drift.IsHeld!=_driftWas)_input.Drift=_driftWas=_drift.IsHeld; if(_brake.IsHeld!=_brakeWas)_input.Brake=_brakeWas=_brake.IsHeld; if(_back.IsHeld!=_backWas)_input.LookBack=_backWas=_back.IsHeld;} void OnDestroy()=>_input?.Release();}
}
