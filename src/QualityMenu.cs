/*
 * Draws an immediate-mode quality and debug panel in the top-right corner while the component is
 * enabled, so scenery, graphics features, terrain detail, frame rate, vsync and collision sounds
 * can be changed at run time. Start caches scene objects and counts the active NPC cars. Show
 * enables the panel and suspends the optimisation manager's automatic optimisation, remembering
 * its former setting. Close restores that setting and disables the component again.
 */
using UnityEngine;

public class QualityMenu : MonoBehaviour 
{
	private const int MenuWidth = 825;
	private const int MenuHeight = 400;
	
	public Canvas GUICanvas;
	private NpcController[] npcCars;

	private Terrain terrainToControl;
	private GameObject staticSceneryContainer;
	private GameObject dynamicSceneryContainer;
	private MirrorCamera mainCameraMirrorer;
	private MiniMap miniMap;
	private OptimisationManager optimisationManager;
	/// <summary>
	/// Value written back to AutomaticOptimisation on Close. Show captures it, and the Auto toggle
	/// edits only this copy, so automatic optimisation stays off while the menu is open.
	/// </summary>
	private bool optimisationManagerAutomaticOptimisationWhenQualityMenuClosed;
	private NameBubblesManager nameBubblesManager;
	
	private bool enableSkybox = true;
	private bool enableWeatherParticles = true;
	private int numCars = 1; // includes all active npc cars and then the controlled car
	private int maxCars;
	private Material originalSkyboxMaterial;

	/// <summary>
	/// Shared by all instances and built lazily inside OnGUI, since GUI.skin can only be read
	/// during GUI calls.
	/// </summary>
	private static GUIStyle centredText;
	

	// Use this for initialization
	void Start() 
	{
		var sceneSetupSceneObj = FindObjectOfType<SceneSetup>();
		terrainToControl = sceneSetupSceneObj.Terrain;
		staticSceneryContainer = sceneSetupSceneObj.StaticSceneryContainer.gameObject;
		dynamicSceneryContainer = sceneSetupSceneObj.DynamicSceneryContainer.gameObject;

		mainCameraMirrorer = Camera.main.GetComponent<MirrorCamera>();
		miniMap = FindObjectOfType<MiniMap>();
		optimisationManager = FindObjectOfType<OptimisationManager>();
		nameBubblesManager = FindObjectOfType<NameBubblesManager>();

		npcCars = FindObjectsOfType<NpcController>();
		// For example, 3 NPC cars with 2 active give maxCars 4 and numCars 3, counting the
		// controlled car in both.
		maxCars = npcCars.Length + 1;
		for (int i = 0; i < npcCars.Length; ++i)
			numCars += npcCars[i].gameObject.activeSelf ? 1 : 0;

		originalSkyboxMaterial = RenderSettings.skybox;
	}

	public void Show()
	{
		enabled = true;
		// Looked up again on each Show rather than relying on the reference from Start.
		optimisationManager = FindObjectOfType<OptimisationManager>();
		optimisationManagerAutomaticOptimisationWhenQualityMenuClosed = optimisationManager.AutomaticOptimisation;
		optimisationManager.AutomaticOptimisation = false;
	}
	
	void OnGUI()
	{
		if (centredText == null)
			centredText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
		
		// Anchored 10 pixels from the top-right corner; on a 1920-wide screen x is 1920 - 825 - 10
		// = 1085. GUIStyle.none draws no window frame.
		GUI.Window(0, new Rect(Screen.width - MenuWidth - 10, 10, MenuWidth, MenuHeight), DoQualityWindow, string.Empty, GUIStyle.none);
	}
	
	void DoQualityWindow(int windowID)
	{
		const int firstWindowWidth = 273;
		const int windowWidth3 = 271;
		const int windowSpacing = 4;
		const int secondColumnX = firstWindowWidth + windowSpacing;
		// Columns start at x 0, 277 and 552; the widths plus spacing total 823, inside the
		// 825-wide window.
		const int thirdColumnX = secondColumnX + windowWidth3 + windowSpacing;
		
		GUILayout.BeginArea(new Rect(0, 0, firstWindowWidth, MenuHeight));
		{
			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			{	
				GUILayout.Label("Content", centredText);
				GUILayout.BeginHorizontal();
				GUILayout.Label("Num cars");
				GUILayout.FlexibleSpace();
				// Button returns true only on the frame it is clicked; the bounds checks keep
				// numCars between 1 and maxCars.
				if (GUILayout.Button("-") && numCars > 1)
					ChangeCarCount(false);
				GUILayout.Label(numCars.ToString(), centredText, GUILayout.MinWidth(30));
				if (GUILayout.Button("+") && numCars < maxCars)
					ChangeCarCount(true);
				GUILayout.EndHorizontal();
				// Each toggle shows the current state and applies whatever it returns, so a click
				// takes effect on the same frame.
				staticSceneryContainer.SetActive(GUILayout.Toggle(staticSceneryContainer.activeSelf, "Static scenery"));
				dynamicSceneryContainer.SetActive(GUILayout.Toggle(dynamicSceneryContainer.activeSelf, "Dynamic scenery"));
				GUICanvas.enabled = GUILayout.Toggle(GUICanvas.enabled, "GUI canvas");
				miniMap.enabled = GUILayout.Toggle(miniMap.enabled, "Minimap");				
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
			
			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			{
				GUILayout.Label("Graphics", centredText);
				Camera.main.useOcclusionCulling = GUILayout.Toggle(Camera.main.useOcclusionCulling, "Occlusion culling");
				RenderSettings.fog = GUILayout.Toggle(RenderSettings.fog, "Fog");
				SkidMeshMaker.EnableSkidTrails = GUILayout.Toggle(SkidMeshMaker.EnableSkidTrails, "Skid trails");
				// Toggle returns the new state, so a difference from the stored flag means it was
				// clicked this frame and the swap runs once.
				if (GUILayout.Toggle(enableSkybox, "Skybox") != enableSkybox)
					ToggleSkyboxEnablement();
				if (GUILayout.Toggle(enableWeatherParticles, "Weather particles") != enableWeatherParticles)
					ToggleWeatherParticlesEnablement();
				mainCameraMirrorer.enabled = GUILayout.Toggle(mainCameraMirrorer.enabled, "Mirror mode");
				nameBubblesManager.enabled = GUILayout.Toggle(nameBubblesManager.enabled, "Name bubbles");
				Meshinator.EnableMeshDeformation = GUILayout.Toggle(Meshinator.EnableMeshDeformation, "Impact deformation");
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();		
		}
		GUILayout.EndArea();

		GUILayout.BeginArea(new Rect(secondColumnX, 0, windowWidth3, MenuHeight));
		{
			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			{
				GUILayout.Label("Optimisation Manager", centredText);
				optimisationManagerAutomaticOptimisationWhenQualityMenuClosed = GUILayout.Toggle(optimisationManagerAutomaticOptimisationWhenQualityMenuClosed, "Auto");
				optimisationManager.RenderEditorGUI();
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
			
			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			{
				GUILayout.Label("Terrain", centredText);
				terrainToControl.enabled = GUILayout.Toggle(terrainToControl.enabled, "Visible");
				// Pixel error spans 1 to 200 and basemap distance 0 to 2000.
				terrainToControl.heightmapPixelError = LabelledHSlider("Pixel error", terrainToControl.heightmapPixelError, 1, 200);
				terrainToControl.basemapDistance = LabelledHSlider("Base dist", terrainToControl.basemapDistance, 0, 2000);
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}
		GUILayout.EndArea();

		GUILayout.BeginArea(new Rect(thirdColumnX, 0, windowWidth3, MenuHeight));
		{
			if (GUILayout.Button("Close"))
			{
				// Restores the remembered, possibly edited, setting, then disables this component,
				// which stops OnGUI and hides the panel.
				optimisationManager.AutomaticOptimisation = optimisationManagerAutomaticOptimisationWhenQualityMenuClosed;
				enabled = false;
			}

			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			{
				GUILayout.Label("Quality", centredText);
				if (GUILayout.Button("Target frame rate: " + Application.targetFrameRate))
					CycleTargetFrameRate();
				if (GUILayout.Button("VSync: " + QualitySettings.vSyncCount))
					CycleVSyncCount();
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();

			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			{
				GUILayout.Label("Sound", centredText);
				CollisionSoundsService.GlobalEnableCollisionSounds = GUILayout.Toggle(CollisionSoundsService.GlobalEnableCollisionSounds, "Collisions");
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}
		GUILayout.EndArea();
	}

	private float LabelledHSlider(string label, float value, int min, int max)
	{
		GUILayout.BeginHorizontal();
		// The label truncates the value to an int; the slider keeps the full float.
		GUILayout.Label(label + ": " + (int)value, GUILayout.Width(100));
		float output = GUILayout.HorizontalSlider(value, (float)min, (float)max);
		GUILayout.EndHorizontal();
		return output;
	}

	/// <summary>
	/// Adjusts the count first, then activates the first inactive NPC car (add) or deactivates the
	/// first active one, in the order Start found them, stopping after one change.
	/// </summary>
	private void ChangeCarCount(bool add)
	{
		if (add)
			numCars++;
		else
			numCars--;

		// Get first car that is inactive (when 'add' is true) or first car that is active (when 'add' is false)
		for (int i = 0; i < npcCars.Length; ++i)
		{
			var carObj = npcCars[i].gameObject;

			if (add && !carObj.activeSelf)
			{
				carObj.SetActive(true);
				break;
			}
		
			if (!add && carObj.activeSelf)
			{
				carObj.SetActive(false);
				break;
			}
		}
	}
	
	private void ToggleSkyboxEnablement()
	{
		enableSkybox = !enableSkybox;		
		// A null skybox removes it; re-enabling restores the material captured in Start.
		RenderSettings.skybox = (enableSkybox ? originalSkyboxMaterial : null);
	}

	private void ToggleWeatherParticlesEnablement()
	{
		enableWeatherParticles = !enableWeatherParticles;

		// Passing true includes inactive children, so particles switched off earlier are found
		// when turning them back on.
		var weatherParticlesArray = Camera.main.GetComponentsInChildren<WeatherParticles>(true);
		for (int i = 0; i < weatherParticlesArray.Length; ++i) 
			weatherParticlesArray[i].gameObject.SetActive(enableWeatherParticles);		
	}

	/// <summary>
	/// Cycles 15, 30, 45, 60, 120, then -1 (the platform default rate) and back to 15; any other
	/// value jumps to 60.
	/// </summary>
	private void CycleTargetFrameRate()
	{
		switch (Application.targetFrameRate)
		{
		case 60: Application.targetFrameRate = 120; break;
		case 120: Application.targetFrameRate = -1; break;
		case -1: Application.targetFrameRate = 15; break;
		case 15: Application.targetFrameRate = 30; break;
		case 30: Application.targetFrameRate = 45; break;
		case 45: Application.targetFrameRate = 60; break;
		default: Application.targetFrameRate = 60; break;
		}			
	}
	
	/// <summary>
	/// Cycles 0, 1, 2 and back to 0; any other count resets to 0.
	/// </summary>
	private void CycleVSyncCount()
	{
		switch (QualitySettings.vSyncCount)
		{
		case 0:
			QualitySettings.vSyncCount = 1;
			break;
		case 1:
			QualitySettings.vSyncCount = 2;
			break;
		default:
			QualitySettings.vSyncCount = 0;
			break;
		}			
	}
	
	private struct InitialCarPos
	{
		public GameObject gameObject;
		public Vector3 position;
		public Quaternion rotation;
	}
} // ...QualityMenu class
