/*
 * Spawns one card per non-null PlayerCardContext under a container and tracks the spawned cards so
 * the next Render or Clear can destroy them. Clicks go to a callback supplied by the caller, or by
 * default open the assigned details modal for the clicked player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.UI.Common.PlayerCards
{
    public class PlayerCardListPresenter : MonoBehaviour
    {
        [SerializeField] private Transform container;
        [SerializeField] private PlayerCardUIBase cardPrefab;
        [SerializeField] private PlayerDetailsModal detailsModal;

        private readonly List<PlayerCardUIBase> _spawnedCards = new List<PlayerCardUIBase>();

        public void Render(IReadOnlyList<PlayerCardContext> players, System.Action<PlayerCardContext> onClick = null)
        {
            // Clearing first means a Render with missing references or a null list still removes
            // the previous cards.
            Clear();

            if (container == null || cardPrefab == null || players == null)
            {
                return;
            }

            foreach (var player in players)
            {
                if (player == null) continue;
                var card = Instantiate(cardPrefab, container);
                // A null onClick falls back to HandleCardClicked, which opens the details modal.
                card.Bind(player, onClick ?? HandleCardClicked);
                _spawnedCards.Add(card);
            }
        }

        public void Clear()
        {
            for (int i = 0; i < _spawnedCards.Count; i++)
            {
                // Skips entries whose GameObject was already destroyed elsewhere, since Unity
                // reports destroyed objects as null.
                if (_spawnedCards[i] != null)
                {
                    Destroy(_spawnedCards[i].gameObject);
                }
            }

            // Unity destroys the GameObjects at the end of the frame, but the list is emptied at
            // once.
            _spawnedCards.Clear();
        }

        private void HandleCardClicked(PlayerCardContext context)
        {
            if (detailsModal != null)
            {
                detailsModal.Show(context);
            }
        }
    }
}
