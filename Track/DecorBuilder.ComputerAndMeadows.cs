/*
 * Builds two decor sets for a track: an oversized computer interior (case walls, CPU cooler,
 * graphics card, memory, capacitors, chips, small parts, trackside LEDs and wire arches) and
 * fenced pastures with animals moved by a Wildlife component. Geometry collects in MeshBuilders,
 * and each builder is emitted once at the end as a named child of root. Placement relies on the
 * shared _blockers list, which Blocked checks and big items append to. Items added earlier
 * therefore claim space before later ones, so reordering the steps changes the layout.
 */
using ZaltaRel.Core;
using UnityEngine;
using Unity.Mathematics;
using Rendering = UnityEngine.Rendering;
namespace ZaltaRel.Track { public static partial class DecorBuilder {
static void Computer(TrackLayout layout,TrackTheme theme,Rng rng,Transform root,float clearance,float wallOffset)
{
var plastic=new MeshBuilder();var caps=Builders(2);var memory=new MeshBuilder();var leds=Builders(3);var wires=Builders(3);var metal=new MeshBuilder();
var fins=new MeshBuilder();var capTops=new MeshBuilder();var chips=new MeshBuilder();var casing=new MeshBuilder();
var fans=new MeshBuilder();var copper=new MeshBuilder();var led=new MeshBuilder();
layout.Bounds(out var lo,out var hi);var ctr=new float3((lo.x+hi.x)*.5f,0,(lo.y+hi.y)*.5f);var half=(hi-lo)*.5f+136;
float trackDist=layout.Width*.5f+wallOffset;
var nv=new float3(0,1,0);
float3 cpu,gpu;
// A spot is free only if it is farther than clearance+r from the centerline and overlaps no
// registered blocker.
bool FreeAt(float3 pos,float r)=>layout.DistanceToCenterline(pos)>clearance+r&&!Blocked(pos,r);
float x0=ctr.x-half.x,x1=ctr.x+half.x,z0=ctr.z-half.y,z1=ctr.z+half.y;
// The ceiling faces down (-nv), and each of the four walls gets a normal pointing into the case.
// The last argument grows with the panel's size.
casing.AddPanel(new float3(x0,CaseCeiling,z0),new float3(x1,CaseCeiling,z0),new float3(x1,CaseCeiling,z1),new float3(x0,CaseCeiling,z1),-nv,half/4);
casing.AddPanel(new float3(x0,0,z1),new float3(x1,0,z1),new float3(x1,CaseCeiling,z1),new float3(x0,CaseCeiling,z1),new float3(0,0,-1),new float2(half.x/4,CaseCeiling/8));
casing.AddPanel(new float3(x1,0,z0),new float3(x0,0,z0),new float3(x0,CaseCeiling,z0),new float3(x1,CaseCeiling,z0),new float3(0,0,1),new float2(half.x/4,CaseCeiling/8));
casing.AddPanel(new float3(x1,0,z1),new float3(x1,0,z0),new float3(x1,CaseCeiling,z0),new float3(x1,CaseCeiling,z1),new float3(-1,0,0),new float2(half.y/4,CaseCeiling/8));
casing.AddPanel(new float3(x0,0,z0),new float3(x0,0,z1),new float3(x0,CaseCeiling,z1),new float3(x0,CaseCeiling,z0),new float3(1,0,0),new float2(half.y/4,CaseCeiling/8));
// Thin LED strips run along z under the ceiling at height 77.7, every 70 units from x0+40,
// stopping 25 short of each z wall.
for(float fx=x0+40;fx<x1-20;fx+=70)led.AddPanel(new float3(fx-1.2f,77.7f,z0+25),new float3(fx+1.2f,77.7f,z0+25),
   new float3(fx+1.2f,77.7f,z1-25),new float3(fx-1.2f,77.7f,z1-25),-nv,new float2(1,1));
// Two fans sit on the z1 wall at ±45% of half.x. They are 0.4 inside the wall so they don't share
// its plane.
for(int s=-1;s<=1;s+=2){float bz=ctr.x+s*half.x*.45f;fans.AddPanel(new float3(bz+25,14,z1-.4f),new float3(bz-25,14,z1-.4f),new float3(bz-25,64,z1-.4f),new float3(bz+25,64,z1-.4f),
  new float3(0,0,-1),new float2(1,1));}
fans.AddPanel(new float3(x0+.4f,14,ctr.z+25),new float3(x0+.4f,14,ctr.z-25),new float3(x0+.4f,64,ctr.z-25),new float3(x0+.4f,64,ctr.z+25),new float3(1,0,0),new float2(1,1));
// The CPU cooler is skipped entirely when no free spot of radius 30 exists. Otherwise its spot is
// registered as a blocker so later parts avoid it.
var spot=NearestFreeSpot(layout,rng,clearance,30);
// atan2(x,z) turns the facing vector into a yaw, so local +z of the part points along Towards.
if(spot!=null){cpu=spot.Value;_blockers.Add((cpu.xz,30));var face=Towards(layout,cpu);float fa=math.degrees(math.atan2(face.x,face.z));
var rot=quaternion.RotateY(math.radians(fa));
// Maps local part offsets into world space using the cooler's rotation.
float3 At(float x,float y,float z)=>cpu+math.mul(rot,new float3(x,y,z));
plastic.AddBox(cpu,new float3(40,1.2f,40),fa,new float2(4,4));
chips.AddBox(cpu+nv*1.2f,new float3(30,1.5f,30),fa,new float2(30,30));
copper.AddBox(cpu+nv*2.7f,new float3(24,1.2f,24),fa,Unit);
for(int i=0;i<4;i++)copper.AddCylinder(At(-7.5f+5*i,3.9f,0),.9f,36,10);
// Sixteen fins stack from height 10 to 38.5 (10 + 15 × 1.9).
for(int y=0;y<16;y++)fins.AddBox(cpu+nv*(10+y*1.9f),new float3(28,.35f,22),fa,Unit);
plastic.AddBox(At(0,9,12.5f),new float3(28,30,2.5f),fa,Unit);
var faceDir=math.mul(rot,new float3(0,0,1));
fans.AddPanel(At(-13.5f,10.5f,13.8f),At(13.5f,10.5f,13.8f),
 At(13.5f,37.5f,13.8f),At(-13.5f,37.5f,13.8f),faceDir,new float2(1,1));}
// The graphics card follows the same pattern as the cooler, with a blocker of radius 34.
spot=NearestFreeSpot(layout,rng,clearance,34);
if(spot!=null){gpu=spot.Value;_blockers.Add((gpu.xz,34));var facc=Towards(layout,gpu);float fb=math.degrees(math.atan2(facc.x,facc.z));
var rot=quaternion.RotateY(math.radians(fb));
float3 At(float x,float y,float z)=>gpu+math.mul(rot,new float3(x,y,z));
plastic.AddBox(gpu,new float3(62,2.5f,3),fb,Unit);
memory.AddBox(At(0,1.5f,0),new float3(58,22,.8f),fb,new float2(58,22));
plastic.AddBox(At(0,4,3.6f),new float3(56,17,6),fb,Unit);
var faceDir=math.mul(rot,new float3(0,0,1));
// Two fans are centered at local x = -14 and +14 on the card's front face.
for(int s=-1;s<=1;s+=2)
fans.AddPanel(At(s*14-7.5f,5,6.65f),At(s*14+7.5f,5,6.65f),
 At(s*14+7.5f,20,6.65f),At(s*14-7.5f,20,6.65f),faceDir,new float2(1,1));}
// Three attempts place memory banks. Each bank keeps four slots spaced 4 apart across its side
// (offsets -6, -2, 2, 6). These banks are not added to _blockers.
for(int i=0;i<3;i++){var pos=Anywhere(layout,rng,85);if(FreeAt(pos,22)){float yaw=rng.NextInt(4)*90f;var side=math.mul(quaternion.RotateY(math.radians(yaw)),new float3(0,0,1));
 for(int j=0;j<4;j++){var grid=pos+side*((j-1.5f)*4);plastic.AddBox(grid,new float3(32,2,1.8f),yaw,Unit);memory.AddBox(grid+nv,new float3(29,9,.45f),yaw,
   new float2(29,9));}}}
// Each cluster scatters capacitors within ±9 of a center. A capacitor has a base disk of radius
// r+.3, a body 1.8–3.2 × r tall, and a top disc at height .4+h.
for(int i=0;i<40*theme.DecorDensity;i++){var pos=Anywhere(layout,rng,93.5f);for(int j=rng.NextInt(1,5);j>0;j--){float r=rng.Range(1.6f,4);var p=pos+new float3(rng.Range(-9,9),0,rng.Range(-9,9));
 if(FreeAt(p,r+.3f)){float h=r*rng.Range(1.8f,3.2f);plastic.AddCylinder(p,r+.3f,.4f,16);caps[rng.NextInt(caps.Length)].AddCylinder(p+nv*.4f,r,h,16);
 capTops.AddCylinder(p+nv*(.4f+h),r*.97f,.12f,16);}}}
for(int i=0;i<55*theme.DecorDensity;i++){var pos=Anywhere(layout,rng,Margin*.6f);float w=rng.Range(6,16),d=rng.Range(4,10),h=rng.Range(1,1.8f);
 // The free radius is half the chip's diagonal plus 1.5, which covers any of its four quarter-turn
 // yaws.
 if(FreeAt(pos,.5f*math.length(new float2(w,d))+1.5f)){float yaw=rng.NextInt(4)*90f;var rot=quaternion.RotateY(math.radians(yaw));
  chips.AddBox(pos+nv*.35f,new float3(w,h,d),yaw,new float2(w,d));
  // Pins line both long sides every 1.3 units. With a 30% chance, the chip also gets a row of fins
  // on top.
  for(int s=-1;s<=1;s+=2)for(float x=-w*.5f+.9f;x<w*.5f-.5f;x+=1.3f)metal.AddBox(pos+math.mul(rot,new float3(x,0,s*(d*.5f+.4f))),
   new float3(.5f,.6f,1),yaw,Unit);
  if(rng.Chance(.3f))for(float x=-w*.5f+.6f;x<w*.5f-.3f;x+=1.2f)fins.AddBox(pos+nv*(.35f+h)+math.mul(rot,new float3(x,0,0)),new float3(.3f,1.8f,d*.8f),yaw,Unit);
 }}
// Small parts are kept only in the band from clearance+2 to clearance+45 off the centerline.
for(int i=0;i<220*theme.DecorDensity;i++){var pos=Anywhere(layout,rng,40);float d=layout.DistanceToCenterline(pos);
 if(d<clearance+2||d>clearance+45||Blocked(pos,2))continue;float yaw=rng.NextInt(4)*90f;var side=math.mul(quaternion.RotateY(math.radians(yaw)),new float3(1,0,0));
 plastic.AddBox(pos,new float3(2.2f,.8f,1.2f),yaw,Unit);
 for(int s=-1;s<=1;s+=2)metal.AddBox(pos+side*s*1.25f,new float3(.4f,.85f,1.25f),yaw,Unit);}
// marker increments only when a marker is actually placed, so side alternation and LED colour
// follow placed markers, not t.
int marker=0;float firstArch=rng.Range(100,Margin);
for(float t=14;t<layout.Length;t+=28){if(OnStructure(layout,t))continue;var p=layout.PositionAt(t);var tan=layout.TangentAt(t);
 // Even-numbered markers go on one side of the track and odd ones on the other, each 2 beyond the
 // wall offset.
 var side=math.normalize(math.cross(nv,tan));var at=p+side*(marker%2==0?1:-1)*(trackDist+2);
 plastic.AddBox(at,new float3(1.3f,.4f,1.3f),0,Unit);leds[marker%leds.Length].AddSphere(at+nv*.55f,new float3(.55f,.6f,.55f),10,6);marker++;}
// Arch positions are spaced 220–320 apart, and t±10 must also be off structures.
for(float t=firstArch;t<layout.Length-60;t+=rng.Range(220,320)){if(OnStructure(layout,t)||OnStructure(layout,t-10)||OnStructure(layout,t+10))continue;
 var p=layout.PositionAt(t);var tan=layout.TangentAt(t);var side=math.normalize(math.cross(nv,tan));float distz=trackDist+3;
 // On a straight section, a point offset off×distz sideways lies exactly |off|×distz from the
 // centerline. A curve brings some of the 13 samples closer than that minus 1.5, which rejects the
 // arch.
 bool straight=true;for(float off=-1.2f;off<=1.2f&&straight;off+=.2f)straight=layout.DistanceToCenterline(p+side*off*distz)>math.abs(off)*distz-1.5f;
 if(!straight)continue;
 // The three wires are staggered -0.7, 0 and 0.7 along the tangent, each slightly wider and taller
 // than the last.
 for(int k=0;k<wires.Length;k++)wires[k].AddArch(p+tan*((k-1)*.7f),side,distz+k*.15f,12+k*.4f,.55f,.55f,24);
 float fl=math.degrees(math.atan2(tan.x,tan.z));
 for(int s=-1;s<=1;s+=2)plastic.AddBox(p+side*s*(distz-.2f),new float3(2.4f,1.2f,3),fl,Unit);}
Emit(root,"Plastique",plastic,theme.DecorPrimary);
// Accent slots: 0–1 capacitors, 2 memory, 3–5 LEDs, 6–8 wires. Secondary slots 0–6 go to the
// remaining builders.
for(int i=0;i<caps.Length;i++)Emit(root,"Condensateurs "+(i+1),caps[i],Slot(theme.DecorAccents,i));
Emit(root,"Mémoire",memory,Slot(theme.DecorAccents,2));
for(int i=0;i<leds.Length;i++)Emit(root,"LED "+(i+1),leds[i],Slot(theme.DecorAccents,3+i),Rendering.ShadowCastingMode.Off);
for(int i=0;i<wires.Length;i++)Emit(root,"Fils "+(i+1),wires[i],Slot(theme.DecorAccents,6+i));
Emit(root,"Métal",metal,Slot(theme.DecorSecondary,0),Rendering.ShadowCastingMode.Off);
Emit(root,"Ailettes",fins,Slot(theme.DecorSecondary,1));
Emit(root,"Dessus des condensateurs",capTops,Slot(theme.DecorSecondary,2),Rendering.ShadowCastingMode.Off);
Emit(root,"Puces",chips,Slot(theme.DecorSecondary,3));
Emit(root,"Boîtier",casing,Slot(theme.DecorSecondary,4),Rendering.ShadowCastingMode.Off);
Emit(root,"Ventilateurs",fans,Slot(theme.DecorSecondary,5),Rendering.ShadowCastingMode.Off);
Emit(root,"Cuivre",copper,Slot(theme.DecorSecondary,6));
Emit(root,"Rampes LED",led,theme.DecorLight,Rendering.ShadowCastingMode.Off);}
static void Meadows(TrackLayout layout,TrackTheme theme,Rng rng,Transform root,float clearance)
{
// Without at least three animal materials, no meadow is built.
var mats=theme.CowMaterials;if(mats==null||mats.Length<3)return;
var up=new float3(0,1,0);
var fence=new MeshBuilder();
var wildlife=new GameObject("Prés").AddComponent<Wildlife>();wildlife.transform.SetParent(root,false);
var (body,white,dark)=Herd.MeshesFor(theme.CowStyle);
// At most two pastures are built, and the loop stops at the first failed spot.
for(int i=0;i<2;i++)
{
var pasture=NearestFreeSpot(layout,rng,clearance+4,18);
if(pasture==null)break;
var c=pasture.Value;
// The pasture is a rectangle aligned to the local track direction: 13–18 half-width across and
// 8–11 lengthwise.
var across=math.cross(Towards(layout,c),up);
var lengthwise=Towards(layout,c);
var half=new float2(rng.Range(13,18),rng.Range(8,11));
var corners=new[]{c-across*half.x-lengthwise*half.y,c+across*half.x-lengthwise*half.y,c+across*half.x+lengthwise*half.y,c-across*half.x+lengthwise*half.y};
for(int k=0;k<4;k++)
{
var a=corners[k];var b=corners[(k+1)%4];float len=math.distance(a,b);var dir=(b-a)/len;
// Posts stand every 3 units from each corner along its edge.
for(float t=0;t<=len;t+=3)fence.AddCylinder(a+dir*t,.08f,1.3f,5);
var rot=quaternion.LookRotationSafe(dir,up);
// Two rails at heights 0.55 and 1.05 each span the whole edge.
foreach(float h in new[]{.55f,1.05f})fence.AddBlock((a+b)*.5f+up*h,new float3(.06f,.1f,len),rot);
}
int herd=3+rng.NextInt(3);float yaw=math.atan2(across.x,across.z);
for(int k=0;k<herd;k++)
{
var cow=new GameObject("Bête du pré").transform;cow.SetParent(wildlife.transform,false);cow.localScale=Vector3.one*rng.Range(.85f,1.05f);
Piece(cow,"Robe",body,mats[0],Vector3.zero,true);
Piece(cow,"Clair",white,mats[1]);
Piece(cow,"Sombre",dark,mats[2]);
// Each animal circles an ellipse inset 4 and 3 from the fence. Phases are evenly spread: a herd of
// 4 starts at 0, π/2, π and 3π/2, each with ±0.2 jitter.
wildlife.AddMover(cow,new Wildlife.Route
{Center=c,Radii=new float2(half.x-4,half.y-3),Yaw=yaw,Speed=.7f,
 Phase=k*2*Mathf.PI/herd+rng.Range(-.2f,.2f),Direction=1});
}
// The blocker radius is the half-diagonal plus 2, so later Blocked checks keep clear of the whole
// fence.
_blockers.Add((c.xz,math.length(half)+2));
}
Emit(root,"Clôtures",fence,Pick(theme.Structure,theme.Wall));
}
/// <summary>
/// Uses != so Unity's overloaded null check also treats a destroyed material as missing.
/// </summary>
static Material Pick(Material preferred,Material fallback)=>preferred!=null?preferred:fallback;
}}
