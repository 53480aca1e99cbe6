/*
 * Names five dialog kinds: info, success, warning, error and question.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxraLix.App
{
    public enum DialogType
    {
        Info,
        Success,
        Warning,
        Error,
        Question
    }
}
