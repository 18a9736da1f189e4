/*
 * The dialog Tools.ExpiredMessageBox shows when the account has expired; it shows its message as
 * ErrorMessageBox does.
 */
namespace VelvaRix.App;

public class ExpiredMessageBox : ErrorMessageBox
{
    public ExpiredMessageBox(string message) : base(message)
    {
    }
}
