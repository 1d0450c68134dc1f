/*
 * Converts a System.Drawing.Image into an OLE IPictureDisp that COM callers can use.
 */
namespace cnvs8addin {
    using System.Drawing;
    using stdole;
    using System.Windows.Forms;
    
    
    public class ImageToPictureDispConverter : AxHost {
        
        public ImageToPictureDispConverter() : 
                base("{63109182-966B-4e3c-A8B2-8BC4A88D221C}") {
        }
        
        public IPictureDisp GetIPictureDispFromImage(Image objImage) {
            // AxHost's conversion helper is protected static, so deriving from AxHost is what lets
            // this public method call it.
            return (IPictureDisp)AxHost.GetIPictureDispFromPicture(objImage);
        }
    }
}
