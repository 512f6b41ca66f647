namespace Win16_Runtime;

/// <summary>GUI resource classes observable or transferable by the runtime boundary.</summary>
public enum Win16GuiHandleKind
{
   /// <summary>Window handle.</summary>
   Window,
   /// <summary>Device context.</summary>
   Dc,
   /// <summary>GDI object or module instance.</summary>
   GdiObject,
   /// <summary>Menu or menu item.</summary>
   Menu,
   /// <summary>Cursor handle.</summary>
   Cursor,
   /// <summary>Icon handle.</summary>
   Icon,
   /// <summary>Accelerator table.</summary>
   Accelerator
}
