/*
 * Recognises URLs through YTDL, first checking the dependency and waiting for the updater; after
 * one failed check, every later URL is unknown.
 */
using System.Windows.Forms;

namespace UrlDL
{
    class YTDLRecogniser : Recogniser
    {
        private YTDLUpdater updater;
        private bool failedBefore;

        public YTDLRecogniser()
        {
            this.updater = new YTDLUpdater(false);
            this.failedBefore = false;
        }

        public override bool Knows(string url)
        {
            if (this.failedBefore)
            {
                return false;
            }

            if (!Dependencies.DisplayNoYTDLMessageIfNone())
            {
                // This flag is never reset, so later calls skip the dependency check and return
                // false.
                this.failedBefore = true;
                return false;
            }

            this.updater.WaitForUpdate();

            return YTDL.RecogniseUrl(url);
        }

        public override RecogniserDetails Details
        {
            // Builds a new object on each read, always with the same values.
            get { return new RecogniserDetails("ytdl", true); }
        }
    }
}
