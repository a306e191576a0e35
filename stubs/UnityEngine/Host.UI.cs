// Stand-in for Unity's EventSystem pointer dispatch: the host sends a pointer event, at a screen position, to a UI object.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum PointerEventType { Enter, Exit, Down, Up, Click, Drag }

    public static partial class Host
    {
        public static void SendPointerEvent(GameObject target, PointerEventType type, Vector2 position = default)
        {
            PointerEventData data = new PointerEventData(null) { position = position };
            switch (type)
            {
                case PointerEventType.Enter:
                    for (Transform t = target.transform; t != null; t = t.parent)
                        Handlers<IPointerEnterHandler>(t.gameObject).ForEach(h => h.OnPointerEnter(data));
                    break;
                case PointerEventType.Exit:
                    for (Transform t = target.transform; t != null; t = t.parent)
                        Handlers<IPointerExitHandler>(t.gameObject).ForEach(h => h.OnPointerExit(data));
                    break;
                case PointerEventType.Down:
                    FirstHandlers<IPointerDownHandler>(target).ForEach(h => h.OnPointerDown(data));
                    break;
                case PointerEventType.Up:
                    FirstHandlers<IPointerUpHandler>(target).ForEach(h => h.OnPointerUp(data));
                    break;
                case PointerEventType.Click:
                    // Click here is only Down then Up, and no IPointerClickHandler is called,
                    // whereas Unity's EventSystem sends OnPointerClick when the press is released
                    // over the same object.
                    SendPointerEvent(target, PointerEventType.Down, position);
                    SendPointerEvent(target, PointerEventType.Up, position);
                    break;
                case PointerEventType.Drag:
                    FirstHandlers<IDragHandler>(target).ForEach(h => h.OnDrag(data));
                    break;
            }
        }

        static List<T> Handlers<T>(GameObject go)
        {
            List<T> list = new List<T>();
            foreach (T h in go.GetComponents<T>())
            {
                if (!(h is Behaviour b) || b.isActiveAndEnabled)
                    list.Add(h);
            }
            return list;
        }

        static List<T> FirstHandlers<T>(GameObject target)
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                List<T> list = Handlers<T>(t.gameObject);
                if (list.Count > 0)
                    return list;
            }
            return new List<T>();
        }
    }
}
