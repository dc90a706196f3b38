using System.Linq;
using UnityEngine;

namespace PersonalBoombox
{
    /// <summary>
    /// The game's boombox, playing the songs of its zip.
    /// </summary>
    public class PersonalBoomboxItem : BoomboxItem
    {
        public bool finishedLoading;
        public bool continuePlayingOnPocket;

        public int AudioClipCount => musicAudios.Length;

        public void AddAudioClip(AudioClip clip)
        {
            musicAudios = musicAudios.Append(clip).ToArray();
        }

        public override void PocketItem()
        {
            // The game's boombox stops its music when pocketed.
            if (continuePlayingOnPocket)
                return;

            base.PocketItem();
        }
    }
}
