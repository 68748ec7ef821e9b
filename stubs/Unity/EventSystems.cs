// Stand-in for Unity's UnityEngine.EventSystems: the event system that tracks the selected
// object, the handler interfaces the UI and the menu implement, and their event data.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems;

public interface IEventSystemHandler
{
}

public interface IPointerEnterHandler : IEventSystemHandler
{
    void OnPointerEnter(PointerEventData eventData);
}

public interface IPointerExitHandler : IEventSystemHandler
{
    void OnPointerExit(PointerEventData eventData);
}

public interface IPointerClickHandler : IEventSystemHandler
{
    void OnPointerClick(PointerEventData eventData);
}

public interface ISelectHandler : IEventSystemHandler
{
    void OnSelect(BaseEventData eventData);
}

public interface IDeselectHandler : IEventSystemHandler
{
    void OnDeselect(BaseEventData eventData);
}

public class BaseEventData
{
    public BaseEventData(EventSystem? eventSystem) => currentInputModule = eventSystem == null ? null : eventSystem.GetComponent<BaseInputModule>();

    public BaseInputModule? currentInputModule { get; }
}

public class PointerEventData : BaseEventData
{
    public PointerEventData(EventSystem? eventSystem) : base(eventSystem)
    {
    }
}

public abstract class UIBehaviour : MonoBehaviour
{
    public virtual bool IsActive() => isActiveAndEnabled;
}

public abstract class BaseInputModule : UIBehaviour
{
}

public abstract class BaseRaycaster : UIBehaviour
{
}

public class EventSystem : UIBehaviour
{
    private static readonly List<EventSystem> systems = new();

    // The earliest enabled event system that is still active is the current one. Checking
    // activity here also covers a system whose object was moved under an inactive parent.
    public static EventSystem? current => systems.FirstOrDefault(system => system != null && system.isActiveAndEnabled);

    public GameObject? currentSelectedGameObject { get; private set; }

    private void OnEnable()
    {
        if (!systems.Contains(this)) systems.Add(this);
    }

    private void OnDisable() => systems.Remove(this);

    // Tells the old selection it lost focus and the new one it has it, on their active handlers.
    public void SetSelectedGameObject(GameObject? selected)
    {
        if (selected == currentSelectedGameObject) return;
        var previous = currentSelectedGameObject;
        currentSelectedGameObject = selected;
        var data = new BaseEventData(this);
        if (previous != null) foreach (var handler in Handlers<IDeselectHandler>(previous)) handler.OnDeselect(data);
        if (selected != null) foreach (var handler in Handlers<ISelectHandler>(selected)) handler.OnSelect(data);
    }

    private static IEnumerable<T> Handlers<T>(GameObject target) where T : class =>
        target.GetComponents<T>().Where(handler => handler is not Behaviour behaviour || behaviour.isActiveAndEnabled).ToArray();
}
