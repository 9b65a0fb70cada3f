using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
	/// <summary>
	/// A horizontal steering rail. The point first pressed becomes the centre; dragging left or right of
	/// it steers, reaching full lock at the side's range. Dragging beyond the range carries the centre
	/// along with the thumb, and releasing returns the steering to zero.
	/// </summary>
	public sealed class TouchSteer : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
	{
		RectTransform _rect;
		RectTransform _knob;
		RectTransform _base;
		Vector2 _origin;
		/// <summary>
		/// int.MinValue marks that no pointer holds the wheel; a second touch is ignored until the
		/// first lifts.
		/// </summary>
		int _pointer = int.MinValue;

		// The reach on either side of the centre; a side near the frame's edge is shortened.
		float _left, _right;
		/// <summary>
		/// Each side keeps at least 40% of the range, so a press near an edge still gives room to
		/// steer.
		/// </summary>
		const float MinSideShare = .4f;

		/// <summary>Drag distance for full lock in landscape, in unscaled pixels.</summary>
		public float Range { get; set; } = 140f;
		public float PortraitRange { get; set; } = 210f;

		/// <summary>Drag distance for full lock in the current orientation, scaled by the sensitivity setting.</summary>
		public float CurrentRange => (Orientation.Portrait?PortraitRange:Range)*SteeringSensitivity.RangeFactor;
		public float Value { get; private set; }

		public static TouchSteer Create(Transform parent,Vector2 anchorMin,Vector2 anchorMax)
		{
			Image rail=UiFactory.Panel("Volant",parent,anchorMin,anchorMax,new Color(1,1,1,0));
			rail.raycastTarget=true;
			TouchSteer steer=rail.gameObject.AddComponent<TouchSteer>();
			steer._rect=(RectTransform)rail.transform;

			steer._base=(RectTransform)UiFactory.Panel("Rail",rail.transform,new Vector2(.5f,.5f),new Vector2(.5f,.5f),new Color(1,1,1,.12f)).transform;
			steer.FitRail();
			steer._knob=(RectTransform)UiFactory.Panel("Pouce",rail.transform,new Vector2(.5f,.5f),new Vector2(.5f,.5f),new Color(1,1,1,.35f)).transform;
			steer._knob.sizeDelta=new Vector2(80,80);
			UiFactory.Text("Aide",rail.transform,"◄  glisser  ►",26,TextAlignmentOptions.Bottom,new Vector2(0,.03f),new Vector2(1,.15f),UiFactory.Dim);
			return steer;
		}

		/// <summary>
		/// Sizes the rail to the two sides and places it around the centre. While no touch holds the
		/// wheel, both sides take the full current range.
		/// </summary>
		void FitRail()
		{
			// The sides are reset only when idle, so an orientation change mid-drag keeps the held
			// sides.
			if(_pointer==int.MinValue)_left=_right=CurrentRange;
			// The extra 80 matches the knob's width, so the knob stays on the rail at full lock.
			_base.sizeDelta=new Vector2(_left+_right+80,18);
			_base.anchoredPosition=_origin+new Vector2((_right-_left)*.5f,0);
		}

		/// <summary>
		/// Each side reaches as far as the frame allows from the centre, but never less than
		/// MinSideShare of the range and never more than the range.
		/// </summary>
		void FitSides(float range)
		{
			Rect rect=_rect.rect;
			_left=Mathf.Clamp(_origin.x-rect.xMin,range*MinSideShare,range);
			_right=Mathf.Clamp(rect.xMax-_origin.x,range*MinSideShare,range);
		}

		void OnEnable()
		{
			Orientation.Ensure();
			Orientation.Changed+=FitRail;
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if(_pointer!=int.MinValue)return;
			_pointer=eventData.pointerId;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect,eventData.position,eventData.pressEventCamera,out Vector2 local);
			_origin=local;
			FitSides(CurrentRange);
			Rect rect=_rect.rect;
			// Keep the centre far enough from the edges that both sides fit inside the frame.
			_origin.x=Mathf.Clamp(_origin.x,rect.xMin+_left,Mathf.Max(rect.xMin+_left,rect.xMax-_right));
			FitRail();
			// Steering uses the raw touch, not the moved centre, so a press near an edge already
			// steers toward it.
			Steer(local.x);
		}

		void Steer(float x)
		{
			float drag=x-_origin.x;
			// Each side is divided by its own reach, so a shortened side reaches full lock sooner:
			// with a left reach of 56, dragging 28 left gives -0.5.
			Value=drag<0?Mathf.Clamp(drag/_left,-1,0):Mathf.Clamp(drag/_right,0,1);
			_knob.anchoredPosition=_origin+new Vector2(Value*(Value<0?_left:_right),0);
		}

		public void OnDrag(PointerEventData eventData)
		{
			if(eventData.pointerId!=_pointer)return;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect,eventData.position,eventData.pressEventCamera,out Vector2 local);
			float drag=local.x-_origin.x;
			// Overshoot is how far the drag goes beyond the reach: with a right reach of 140 and a
			// drag of 170, it is 30.
			float overshoot=drag-Mathf.Clamp(drag,-_left,_right);
			if(overshoot!=0)
			{
				// The centre follows a thumb that goes past the end; the side it moves toward keeps its reach.
				_origin.x+=overshoot;
				float left=_left;
				float right=_right;
				FitSides(CurrentRange);
				// Refitting would shorten the leading side near the edge; restoring it keeps full
				// lock at the same distance while the centre follows.
				if(overshoot<0)_left=left;
				else _right=right;
				FitRail();
			}
			Steer(local.x);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if(eventData.pointerId!=_pointer)return;
			_pointer=int.MinValue;
			Value=0;
			// The knob returns to the last centre, which may have moved during the drag.
			_knob.anchoredPosition=_origin;
		}

		void OnDisable()
		{
			Orientation.Changed-=FitRail;
			// Clearing the pointer here keeps a touch lifted while disabled from blocking the next
			// press.
			_pointer=int.MinValue;
			Value=0;
		}
	}
}
