namespace cnvs8addin {
	using System.Windows.Forms;

	/// <summary>The add-in's form, made at set-up.</summary>
	public class frmCNAddin : Form
	{
	}
}
