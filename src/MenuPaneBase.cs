/*
 * Base class for menu panes. It lazily caches its CanvasGroup and the scene's MainMenuManager.
 * Subclasses override hooks for loading before show, showing, exit permission and transition
 * style. OnExit runs OnExitWillOccur and then fires the pane's exit event.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public abstract class MenuPaneBase : MonoBehaviour
{
    public enum PaneTransitionStyle
    {
        Default,
        Zoomed,
    }

    private CanvasGroup _canvasGroup;
    private MainMenuManager _menuManager;
    private EventTracker _exitMenuEvent;

    public IEventTracker ExitEvent { get { return _exitMenuEvent; } }

    [HideInInspector]
    public CanvasGroup CanvasGroup
    {
        get
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            return _canvasGroup;
        }
    }

    [HideInInspector]
    public MainMenuManager MenuManager
    {
        get
        {
            if (_menuManager == null)
            {
                _menuManager = FindObjectOfType<MainMenuManager>();
            }

            return _menuManager;
        }
    }

    /// <summary>
    /// This must run before OnExit, because the tracker is null until it is created here. Each call
    /// makes a new tracker, so anyone still holding an earlier one from ExitEvent is not signalled
    /// by later exits.
    /// </summary>
    public void ResetExitMenuEvent()
    {
        _exitMenuEvent = new EventTracker();
    }

    /// <summary>
    /// Null means there is nothing to load before the pane is shown.
    /// </summary>
    public virtual IBackgroundTask BeforeShowAsync()
    {
        return null;
    }

    public virtual void OnShow()
    {
    }

    public virtual bool CanExitNow()
    {
        return true;
    }

    public void OnExit()
    {
        OnExitWillOccur();

        _exitMenuEvent.SetHasOccurred();
    }

    public virtual PaneTransitionStyle TransitionStyle { get { return PaneTransitionStyle.Default; } }

    protected virtual void OnExitWillOccur()
    {
    }
}
