// Stands in for the DevExpress Blazor components that this program uses: the enums, with the members the screens pass.
namespace DevExpress.Blazor;

public enum GridEditMode { EditForm, EditCell }
public enum GridEditorRenderMode { Integrated }
public enum GridEnterKeyDirection { Column }
public enum GridColumnResizeMode { NextColumn }
public enum GridSelectionMode { Single }
public enum GridContextMenus { DataRow }
public enum GridTextAlignment { Center }
public enum GridElementType { DataRow }
public enum TabsRenderMode { AllTabs }
public enum WaitIndicatorAnimationType { Flip, Pulse }
public enum DropDownPositionMode { Bottom }
public enum BindValueMode { OnInput }
public enum ButtonRenderStyle { Primary }
public enum CheckType { Switch }
public enum ListSearchMode { AutoSearch }
public enum DataEditorClearButtonDisplayMode { Auto, Never }
public enum Orientation { Horizontal }
