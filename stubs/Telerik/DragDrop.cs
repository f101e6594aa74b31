// Compile stand-in for the Telerik list box drag-and-drop behaviour (namespace
// Telerik.Windows.DragDrop.Behaviors) that the funda picker derives from to hear of a drop. No
// drag operation runs here, so Drop is never reached.
namespace Telerik.Windows.DragDrop.Behaviors
{
    public class DragDropState
    {
    }

    public class ListBoxDragDropBehavior
    {
        public virtual void Drop(DragDropState state)
        {
        }
    }
}
