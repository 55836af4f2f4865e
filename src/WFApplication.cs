using System.Windows.Forms;

namespace NORLELIO.Application.Winform
{
  /// <summary>
  /// A Windows Forms application: Run shows its main window and returns when that window is closed.
  /// </summary>
  public abstract class WFApplication
  {
    protected abstract Form CreateMainForm();

    public void Run()
    {
      System.Windows.Forms.Application.Run(CreateMainForm());
    }
  }
}
