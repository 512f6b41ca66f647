/* The native whole-task runtime payload, built as one translation unit by build.py. */
#include "win16.h"
u32 __win16_instance_service(Task *task, MachineState *state, u32 ordinal);
u32 __win16_file_service(Task *task, MachineState *state, u32 ordinal);
u32 __win16_profile_service(Task *task, MachineState *state, u32 ordinal);
u32 __win16_task_service(Task *task, MachineState *state, u32 ordinal);
u32 __win16_wep_service(Task *task, MachineState *state, u32 ordinal);
u32 __win16_module_service(Task *task, MachineState *state, u32 ordinal);
u32 __win16_mm_service(Task *task, MachineState *state, u32 code);
u32 __win16_ui_window(Task *task, MachineState *state, u32 ordinal);
u32 __win16_ui_structure(Task *task, MachineState *state, u32 module, u32 ordinal);
u32 __win16_ui_resource(Task *task, MachineState *state, u32 ordinal);
void __win16_install_windows_ui(Task *task);
u32 __win16_gui_scalar(Task *task, MachineState *state, u32 module, u32 ordinal);
#include "memory.c"
#include "control.c"
#include "bootstrap.c"
#include "services.c"
#include "gui.c"
#include "modules.c"
