using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Players;
using ZaltaRel.Race;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
	/// <summary>
	/// The circuit's plan, drawn as UI geometry from the TrackLayout: the closed outline, a start line
	/// across it and square markers on top. A MaskableGraphic, so a scroll view's mask clips it.
	/// </summary>
	public sealed class TrackPreview:MaskableGraphic
	{
		TrackLayout _layout;
		float _thickness=6;
		Color _startColor=Color.white;
		/// <summary>
		/// Marker positions are in world space and are mapped the same way as the outline.
		/// </summary>
		readonly List<(float3 at,Color color,float size)> _markers=new();

		static readonly Color MarkerOutline=new(0,0,0,.75f);

		public static TrackPreview Create(Transform parent,Vector2 anchorMin,Vector2 anchorMax,float thickness,Color color)
		{
			TrackPreview preview=UiFactory.Rect("Tracé",parent,anchorMin,anchorMax).gameObject.AddComponent<TrackPreview>();
			preview._thickness=thickness;
			preview.color=color;
			preview.raycastTarget=false;
			return preview;
		}

		public void SetLayout(TrackLayout layout)
		{
			_layout=layout;
			SetVerticesDirty();
		}

		/// <summary>Points of interest drawn over the outline, each a colour and a square size in pixels.</summary>
		public void SetMarkers(IEnumerable<(float3 at,Color color,float size)> markers)
		{
			_markers.Clear();
			_markers.AddRange(markers);
			SetVerticesDirty();
		}

		protected override void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
			if(_layout==null)return;

			Rect rect=rectTransform.rect;
			float2 min=default,max=default;
			_layout.Bounds(ref min,ref max);
			float2 size=max-min;
			float padding=_thickness*2;
			// One uniform scale fits the larger extent into the rect minus padding, so the track
			// is not stretched; the max with 1 stops a division by zero on a flat layout. E.g. a
			// 200x100 track in a 420x220 rect with thickness 6 gives min(396/200, 196/100) = 1.96.
			float scale=math.min((rect.width-2*padding)/math.max(size.x,1),(rect.height-2*padding)/math.max(size.y,1));
			Vector2 offset=rect.center;
			float2 center=(min+max)*.5f;

			// World x and z map onto UI x and y; the bounds' y component holds world z.
			Vector2 Map(float3 point)=>offset+new Vector2((point.x-center.x)*scale,(point.z-center.y)*scale);

			IReadOnlyList<float3> points=_layout.Points;
			// The modulo links the last point back to the first, closing the loop.
			for(int i=0;i<points.Count;i++)
				Segment(vh,Map(points[i]),Map(points[(i+1)%points.Count]),_thickness,color);

			Vector2 at=Map(_layout.PositionAt(0));
			float3 tangent=_layout.TangentAt(0);
			// Rotating the tangent a quarter turn gives a start line across the track, 3.6
			// thicknesses long.
			Vector2 across=new Vector2(-tangent.z,tangent.x)*(_thickness*1.8f);
			Segment(vh,at-across,at+across,_thickness*.7f,_startColor);

			foreach((float3 point,Color markerColor,float markerSize) in _markers)
			{
				// A square 4 pixels larger is drawn first, leaving a 2-pixel dark border around
				// each marker.
				Square(vh,Map(point),markerSize+4,MarkerOutline);
				Square(vh,Map(point),markerSize,markerColor);
			}
		}

		/// <summary>A line as a quad, extended by half its thickness at both ends so that joints close.</summary>
		static void Segment(VertexHelper vh,Vector2 from,Vector2 to,float thickness,Color color)
		{
			// Equal endpoints give a zero direction, which collapses the quad to zero width.
			Vector2 dir=(to-from).normalized;
			Vector2 side=new Vector2(-dir.y,dir.x)*(thickness*.5f);
			from-=dir*thickness*.5f;
			to+=dir*thickness*.5f;
			Quad(vh,from-side,from+side,to+side,to-side,color);
		}

		static void Square(VertexHelper vh,Vector2 center,float size,Color color)
		{
			float half=size*.5f;
			Quad(vh,center+new Vector2(-half,-half),center+new Vector2(-half,half),center+new Vector2(half,half),center+new Vector2(half,-half),color);
		}

		static void Quad(VertexHelper vh,Vector2 a,Vector2 b,Vector2 c,Vector2 d,Color color)
		{
			int first=vh.currentVertCount;
			vh.AddVert(a,color,Vector4.zero);
			vh.AddVert(b,color,Vector4.zero);
			vh.AddVert(c,color,Vector4.zero);
			vh.AddVert(d,color,Vector4.zero);
			// Two triangles sharing the a-c diagonal; the corners must be passed in order around
			// the quad.
			vh.AddTriangle(first,first+1,first+2);
			vh.AddTriangle(first,first+2,first+3);
		}
	}
}
