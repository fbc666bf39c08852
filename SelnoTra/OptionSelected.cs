/*
 * Holds one set of scan options as eight public boolean flags. The constructor copies each
 * argument into the field of the same name, so callers must pass the flags in the declared
 * parameter order.
 */
namespace SelnoTra
{
    public class OptionSelected
    {
        public bool useADF;
        public bool autoRotate;
        public bool blackWhite;
        public bool showUI;
        public bool showProgress;
        public bool userBorder;
        public bool autoDetectBorder;
        public bool useDuplex;

        public OptionSelected(bool useADF, bool autoRotate, bool blackWhite, bool showUI, bool showProgress, bool userBorder, bool autoDetectBorder, bool useDuplex)
        {
            this.useADF = useADF;
            this.autoRotate = autoRotate;
            this.blackWhite = blackWhite;
            this.showUI = showUI;
            this.showProgress = showProgress;
            this.userBorder = userBorder;
            this.autoDetectBorder = autoDetectBorder;
            this.useDuplex = useDuplex;
        }
    }
}
