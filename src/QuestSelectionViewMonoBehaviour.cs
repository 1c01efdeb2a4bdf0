/*
 * Wires the quest selection panel's buttons when the component starts. Group buttons toggle the
 * visibility of the quest list button root, and each gold, gem and challenge value button passes
 * itself to the matching handler on the quest selection view held by AllQuestsListSingleton.
 */
using Civilization.UserInterface.QuestSelection;
using UnityEngine;
using UnityEngine.UI;

public class QuestSelectionViewMonoBehaviour : MonoBehaviour
{
	[SerializeField] private GameObject questListButtonsRootGameObject;
	[SerializeField] private Button[] questListGroupButtons;
	[SerializeField] private Button[] questListGroupGoldValueButtons;
	[SerializeField] private Button[] questListGroupGemValueButtons;
	[SerializeField] private Button[] questListGroupChallengeValueButtons;

	protected void Start()
	{
		foreach( var questListPickerButton in questListGroupButtons )
		{
			// activeSelf is read at click time, so each press flips whatever the current state is.
			questListPickerButton.onClick.AddListener(() => ActivateQuestListButtons(!questListButtonsRootGameObject.activeSelf));
		}
		for( int i = 0; i < questListGroupGoldValueButtons.Length; i ++ )
		{
			// A fresh local per iteration gives each listener its own button instead of one
			// variable shared by every lambda.
			var goldValueButton = questListGroupGoldValueButtons[i];
			goldValueButton.onClick.AddListener(() => 
				{
					(AllQuestsListSingleton.Instance.View as QuestSelectionView).HandleQuestListGroupChangedByGoldValue(goldValueButton);
				}
			);
		}
		for( int i = 0; i < questListGroupGemValueButtons.Length; i ++ )
		{
			var gemValueButton = questListGroupGemValueButtons[i];
			gemValueButton.onClick.AddListener(() => 
				{
					(AllQuestsListSingleton.Instance.View as QuestSelectionView).HandleQuestListGroupChangedByGemValue(gemValueButton);
				}
			);
		}
		for( int i = 0; i < questListGroupChallengeValueButtons.Length; i ++ )
		{
			var challengeValueButton = questListGroupChallengeValueButtons[i];
			challengeValueButton.onClick.AddListener(() => 
				{
					(AllQuestsListSingleton.Instance.View as QuestSelectionView).HandleQuestListGroupChangedByChallengeValue(challengeValueButton);
				}
			);
		}
	}

	private void ActivateQuestListButtons( bool isActive)
	{
		questListButtonsRootGameObject.SetActive(isActive);
	}
}
