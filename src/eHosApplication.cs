using System.Windows.Forms;
using NORLELIO.Application.Winform;

namespace NORLELIO.eHospital.Application
{
  /// <summary>
  /// The eHospital application for one instance slot; its main window's title shows the slot number.
  /// </summary>
  public class eHosApplication : WFApplication
  {
    int instanceIndex;

    public eHosApplication(int instanceIndex)
    {
      this.instanceIndex = instanceIndex;
    }

    protected override Form CreateMainForm()
    {
      Form form = new Form();
      form.Text = string.Format("eHospital - slot {0}", instanceIndex);
      return form;
    }
  }
}
