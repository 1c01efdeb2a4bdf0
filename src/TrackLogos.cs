/*
 * Returns a track's logo sprite by looking up its scene code in the locked or unlocked sprite set.
 */
using UnityEngine;

public class TrackLogos : MonoBehaviour {
        public NamedSpriteSet UnlockedLogos;
        public NamedSpriteSet LockedLogos;

        public Sprite GetLogo(TrackInfo trackInfo, bool locked) {
            string sceneCode = trackInfo.SceneInfo.SceneCode;
            NamedSpriteSet namedSpriteSet = (locked ? LockedLogos : UnlockedLogos);
            return namedSpriteSet.GetSprite(sceneCode);
        }
}
