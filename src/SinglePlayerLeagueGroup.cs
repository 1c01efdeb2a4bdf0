/*
 * Holds one league group row's header, league container and league row template.
 */
using TMPro;
using UnityEngine;

public class SinglePlayerLeagueGroup : MonoBehaviour
{
	public TextMeshProUGUI GroupName;

	public GameObject LeaguesInGroupContainer;

	public RectTransform LeagueInGroupTemplate;
}
