/*
 * Lists the three modes a machine dialog can be opened in.
 */
namespace BrinoRen;

internal enum MachineDialogMode
{
    Add,
    Edit,
    SuggestAfterConnection,
}
