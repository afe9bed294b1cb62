/*
 * Three choices: continue, search beside the list, or choose a folder.
 */
namespace SelreNia.Views;

public enum MissingTemplatesChoice
{
    Continue,
    SearchNextToList,
    ChooseFolder
}
