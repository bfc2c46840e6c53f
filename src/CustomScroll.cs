/*
 * Scrolls a long keyed list with a small fixed pool of item views, recycling them as the content
 * moves. Data lives in ScrollData under int keys with a sorted key list, and pooled item i shows
 * the key currentStart + i. Dragging moves the content directly, and release hands over an
 * averaged, clamped velocity. Each LateUpdate derives the first visible key, recycles items
 * through UpdateData, requests more data near either end and applies momentum or snap-back through
 * Scroll.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;

public class CustomScroll : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IInitializePotentialDragHandler {

	public GameObject ScrollItemPrefab;

	public float ItemSpacing = 4;
	public RectTransform content;
	public RectTransform viewport;

	public int currentIndex {
		get;
		private set;
	}

	public int currentStart {
		get;
		private set;
	}

	/// <summary>
	/// Called with true when the view nears the top while moving up, false when near the bottom
	/// while moving down.
	/// </summary>
	public Action<bool> OnRequestMore;

	private Vector2 vel = new Vector2();
	private Canvas _canvas;
	private Canvas canvas{
		get{
			if(_canvas == null){
				_canvas = GetComponentInParent<Canvas>();
			}
			return _canvas;
		}
	}
	public float screenHeight {
		get {
			return viewport.rect.height;
		}
	}
	private bool isDragging = false;
	[HideInInspector]
	public List<CustomScrollItem> ScrollItems = new List<CustomScrollItem>();

	[HideInInspector]
	public Dictionary<int, object> ScrollData = new Dictionary<int, object>();
	[HideInInspector]
	public List<int> ScrollDataKeysSorted = new List<int>();
	/// <summary>
	/// The scrollable range in pixels: 20 entries of 100 px in a 400 px viewport give 1600. A list
	/// shorter than the viewport gives 0.
	/// </summary>
	public float maxHeight {
		get {
			return Mathf.Max(0, ScrollData.Count * itemHeight - screenHeight);
		}
	}
	private Vector3 startPos = new Vector3();
	private float itemHeight;
	private int itemCount = 0;
	public float maxVelocity = 1500f;


	private FixedFloatQueue scrollVelocity = new FixedFloatQueue();

	void Awake() {
		// Row pitch is the prefab height plus spacing, and the pool holds one row more than fits.
		// For example, a 400 px viewport with 100 px rows gets 5 items.
		itemHeight = ScrollItemPrefab.GetComponent<RectTransform>().rect.height + ItemSpacing;
		itemCount = (int)Mathf.Ceil(screenHeight / itemHeight) + 1;
		CreateItems();
	}

	void CreateItems() {
		for(int i = ScrollItems.Count; i < itemCount; i++){
			var item = GameObject.Instantiate(ScrollItemPrefab) as GameObject;
			item.transform.SetParent(content, false);
			item.SetActive(false);
			ScrollItems.Add(item.GetComponent<CustomScrollItem>());
		}
	}
		
	public void UpdateData( bool force ) {

		// A step of at most one key moves a single pooled item from one end to the other and
		// rebinds only that item. Larger jumps or a forced call rebind every item starting at
		// currentStart.
		if( !force && Mathf.Abs( currentIndex - currentStart ) <= 1 ) {
			if( currentIndex < currentStart ) {
				currentStart = currentIndex;
				ScrollItems.Insert( 0, ScrollItems.Last() );
				ScrollItems.RemoveAt( ScrollItems.Count - 1 );
				var firstItem = ScrollItems[ 0 ];
				firstItem.transform.SetSiblingIndex( 0 );

				if( ScrollData.ContainsKey( currentIndex ) ) {
					firstItem.gameObject.SetActive( true );
					firstItem.SetData( ScrollData[ currentIndex ] );
				} else {
					firstItem.gameObject.SetActive( false );
				}
			} else if( currentIndex > currentStart ) {
				currentStart = currentIndex;
				ScrollItems.Add( ScrollItems[ 0 ] );
				ScrollItems.RemoveAt( 0 );
				var lastItem = ScrollItems.Last();
				lastItem.transform.SetAsLastSibling();

				// The recycled bottom item shows key currentIndex + Count - 1; if that key has no
				// data, the item is hidden.
				int itemIndex = currentIndex + ( ScrollItems.Count - 1 );
				if( ScrollData.ContainsKey( itemIndex ) ) {
					lastItem.gameObject.SetActive( true );
					lastItem.SetData( ScrollData[ itemIndex ] );
				} else {
					lastItem.gameObject.SetActive( false );
				}
			}
		} else {
			currentStart = currentIndex;
			for( int i = 0; i < ScrollItems.Count; i++ ) {
				int itemIndex = currentStart + i;
				if( ScrollData.ContainsKey( itemIndex ) ) {
					ScrollItems[ i ].gameObject.SetActive( true );
					ScrollItems[ i ].SetData( ScrollData[ itemIndex ] );
				} else {
					ScrollItems[ i ].gameObject.SetActive( false );
				}
			}
			UnityEngine.Debug.Log("UpdateAllScrollItems");
		}
		UpdateItemPositionManual();
	}

	void LateUpdate() {
		if(ScrollData.Count == 0){
			return;
		}
		// Content y grows as the list scrolls down, so y divided by row pitch is the rank of the
		// top visible row. That rank is mapped through the sorted keys, and a rank past the end
		// falls back to the first key.
		var firstVisIndex = Mathf.Max(0, Mathf.FloorToInt( content.localPosition.y / itemHeight ));

		currentIndex = ScrollDataKeysSorted.Count > firstVisIndex ? ScrollDataKeysSorted[firstVisIndex] : ScrollDataKeysSorted[0];

		if(OnRequestMore != null){
			var scroll = GetScroll();
			// The callback fires on every frame the content is under 20% of the range while moving
			// up, or past 80% while moving down.
			bool requestTop = (scroll < 0.2f) && vel.y < 0f;
			bool requestBottom = (scroll > 0.8f) && vel.y > 0f;
			if(requestTop){
				OnRequestMore(true);
			}else if(requestBottom){
				OnRequestMore(false);
			}
		}
		if( currentIndex < currentStart && ScrollData.ContainsKey( currentIndex ) ) {
			UpdateData( false );
		}

		// The first test reduces to currentIndex > currentStart; the second requires data for the
		// new bottom row.
		if( currentIndex + itemCount - 1 >= currentStart + itemCount && ScrollData.ContainsKey( currentIndex + itemCount - 1 ) ) {
			UpdateData( false );
		}
		Scroll(maxHeight);
	}

	private float GetScroll(){
		return Mathf.Clamp01( content.localPosition.y / maxHeight );
	}

	void UpdateItemPositionManual() {
		// Items are placed by the rank of currentStart among the sorted keys. Rank 3 with 100 px
		// rows starts them at y -300, and the content is sized to 300 + itemCount * 100 so it
		// reaches the last pooled row.
		var startIndex = ScrollDataKeysSorted.IndexOf(currentStart) * itemHeight;

		var pos = new Vector3(ItemSpacing, 0, 0);
		pos.y = -startIndex;
		for(int i = 0; i < ScrollItems.Count; i++) {
			ScrollItems[ i ].transform.localPosition = pos;
			pos.y -= itemHeight;
		}

		content.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, startIndex + itemCount * itemHeight );
	}

	public void SetData( int key, object val ) {
		ScrollData[key] = val;
		// Adding or replacing a key re-sorts all keys, but visible items are not rebound until the
		// next UpdateData.
		ScrollDataKeysSorted = ScrollData.Keys.OrderBy(k=>k).ToList();
	}

	public void SetFirstItem(int index){
		
		currentIndex = index;
		currentStart = index;
		var pos = content.localPosition;
		// Jumps the content to the key's rank. A key that is not present makes IndexOf return -1,
		// which places the content one row above the top; Scroll then eases it back.
		pos.y = ScrollDataKeysSorted.IndexOf(index) * itemHeight;
		content.localPosition = pos;

		UpdateData(true);
	}

	public void OnInitializePotentialDrag( PointerEventData eventData ) {
		// Turning off the drag threshold lets a drag start on the first pointer movement.
		eventData.useDragThreshold = false;
	}

	public void OnBeginDrag( PointerEventData eventData ) {
		vel = Vector2.zero;
		isDragging = true;
		startPos = content.localPosition;

	}

	public void OnDrag( PointerEventData eventData ) {
		float topHeight = screenHeight * -0.5f;
		float bottomHeight = maxHeight + screenHeight * 0.5f;
		var pos = content.localPosition;

		// The offset is measured from the press point in canvas units. It counts half while the
		// content is already past either end, and the result is clamped to at most half a viewport
		// beyond either end.
		float y = (eventData.position.y - eventData.pressPosition.y) / canvas.scaleFactor;
		if(pos.y < 0 || pos.y > maxHeight){
			y *= 0.5f;
		}

		pos.y = startPos.y + y;
		pos.y = Mathf.Clamp(pos.y, topHeight, bottomHeight);
		content.localPosition = pos;
		// Each drag frame stores a speed sample; OnEndDrag averages them.
		scrollVelocity.Enqueue(eventData.delta.y / Time.deltaTime);
	}

	public void OnEndDrag( PointerEventData eventData ) {
		// The release velocity is the average of the recent samples, clamped to plus or minus
		// maxVelocity.
		vel = new Vector2(0, scrollVelocity.Average());
		vel.y = Mathf.Clamp(vel.y, -maxVelocity, maxVelocity);
		isDragging = false;
	}

	public void Scroll( float maxHeight ) {
		if( !isDragging ) {

			var pos = content.localPosition;
			// Outside the range, momentum is dropped and the content eases toward the nearest end
			// at rate 5 per second. Inside the range, it coasts while the velocity decays toward
			// zero at rate 3 per second.
			if(pos.y < 0 || pos.y > maxHeight){
				vel = Vector2.zero;
				pos.y = Mathf.Lerp(pos.y, pos.y < 0 ? 0 : maxHeight, Time.deltaTime * 5);
				content.localPosition = pos;
			}else{
				pos.y += vel.y * Time.deltaTime;
				content.localPosition = pos;
				vel = Vector2.Lerp( vel, Vector2.zero, Time.deltaTime * 3 );
			}
		}
	}

}
