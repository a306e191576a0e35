/*
 * A pointer-driven button. Enter, exit, down and up events set Hovered and Clicked through virtual
 * setters that subclasses extend, and the press itself fires OnClickDown. While ignoreEvents is
 * set, all four events do nothing.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Pigeon
{
    public class Button : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public UnityEvent OnClickDown = new UnityEvent();
        public bool ignoreEvents;

        public bool Hovered { get; private set; }
        public bool Clicked { get; private set; }

        public virtual void SetHover(bool hover)
        {
            Hovered = hover;
        }

        public virtual void SetClick(bool click)
        {
            Clicked = click;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!ignoreEvents) SetHover(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!ignoreEvents) SetHover(false);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (ignoreEvents) return;
            SetClick(true);
            // Fires on press, not release, and only after Clicked is already true.
            OnClickDown.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!ignoreEvents) SetClick(false);
        }
    }
}
