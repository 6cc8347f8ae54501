/*
 * Adds no members of its own and only fixes UserDialogProvider to BrowserDialogResult.
 */
using TellaRel.UserDialogSystem;
using UnityEngine;

namespace TellaRel.BrowserDialog
{
    public class BrowserDialogProvider : UserDialogProvider<BrowserDialogResult>
    {

    }
}
