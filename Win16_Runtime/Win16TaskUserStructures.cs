/*
 * Runs a fixed set of Win16 USER exports for one task by reading each call's arguments from
 * emulated memory through its export contract and forwarding most of them to the matching native
 * Win32 call through the GUI backend. Win16 handles are translated to native ones, and results and
 * output structures are written back into segmented memory. Small structure operations such as
 * rectangle inflation and wsprintf-style formatting are carried out directly on emulated memory.
 * After disposal every Invoke throws.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
namespace Win16_Runtime;
public sealed class Win16TaskUserStructures : IDisposable
{
 /// <summary>
 /// Ordinals that Invoke accepts; any other identity throws NotSupportedException before arguments
 /// are read.
 /// </summary>
 public static ISet<string> Implemented { get; } = new HashSet<string>{"USER.#1","USER.#5","USER.#6","USER.#15","USER.#33","USER.#61","USER.#78","USER.#85","USER.#88","USER.#92","USER.#93","USER.#95","USER.#102","USER.#125","USER.#127","USER.#411","USER.#420","USER.#483"};
 /// <summary>
 /// _instance is compared against the first argument of ordinal 5, and _disposed is only set by
 /// Dispose.
 /// </summary>
 SegmentMemory _memory; IWin16GuiBackend _backend; Win16GuiHandles _handles; ushort _instance; bool _disposed;
 public Win16TaskUserStructures(SegmentMemory memory, IWin16GuiBackend backend, Win16GuiHandles handles, ushort instance){_memory=memory;_backend=backend;_handles=handles;_instance=instance;}
 /// <summary>
 /// GetTickCount is the only name routed to KERNEL32; every other name goes to USER32.
 /// </summary>
 nint Call(string name,params nint[] args)=>_backend.Call(name == "GetTickCount" ? "KERNEL32" : "USER32",name,args);
 /// <summary>
 /// Yields 0 when the id is above 16 bits or is not registered with the requested kind, so callers
 /// test for 0 to skip the native call; with nullable, id 0 stays 0 as a deliberate null handle.
 /// </summary>
 nint Handle(uint id,Win16GuiHandleKind kind,bool nullable=false){if(id==0&&nullable)return 0;return id<=ushort.MaxValue&&_handles.TryGet((ushort)id,kind,out var handle)?handle.Native:0;}
 /// <summary>
 /// Arguments are decoded from a copy of the state, so later writes to AX or DX cannot alter them.
 /// </summary>
 public ushort Invoke(string identity,ref MachineState state){ObjectDisposedException.ThrowIf(_disposed,this);if(!Implemented.Contains(identity))throw new NotSupportedException(identity);var c=Win16ExportContracts.Get(identity);var saved=state;var args=Enumerable.Range(0,c.Arguments.Count).Select(i=>c.Argument(i,_memory,saved)).ToArray();uint result=0;
  // Native scratch buffers exist only for this call and are released when Invoke returns.
  using var b=new Win16NativeBuffers(_memory);
  switch(c.Ordinal)
  {
   case 1:{var parent=Handle(args[0],Win16GuiHandleKind.Window,true);if(args[0] is 0 || parent!=0)result=(uint)Call("MessageBoxW",parent,b.String(args[1]),b.String(args[2]),(nint)(ushort)args[3]);break;}
   // Only a matching instance triggers one PeekMessageW on a 48-byte scratch message with all
   // filters zero, and the result is then 1; any other value returns 0.
   case 5:if(args[0]==_instance){var msg=b.Alloc(48);Call("PeekMessageW",msg,0,0,0,0);result=1;}break;
   case 6:Call("PostQuitMessage",(short)args[0]);break;
   case 15:result=(uint)Call("GetTickCount");break;
   case 33:{
    // The 8-byte Win16 destination is validated before the native call, and the 16-byte native
    // rectangle is copied back only when GetClientRect succeeds.
    b.ValidateWrite(args[1],8);var window=Handle(args[0],Win16GuiHandleKind.Window);
    if(window!=0){var rect=b.Alloc(16);if(Call("GetClientRect",window,rect)!=0)b.WriteRect(args[1],rect);}break;}
   case 61:{var hwnd=Handle(args[0],Win16GuiHandleKind.Window);var scroll=b.Rect(args[3]);var clip=b.Rect(args[4]);
    if(hwnd!=0)Call("ScrollWindow",hwnd,(short)args[1],(short)args[2],scroll,clip);
    break;}
   case 78:{
    b.ValidateWrite(args[0],8);
    var previous=new Win16Marshaller(_memory).ReadRect(new FarPointer((ushort)args[0],(ushort)(args[0]>>16)));
    // Both deltas are signed 16-bit values; rect (10,20,30,40) with 5 and -3 becomes (5,23,35,37),
    // and the subtraction and addition wrap within 16 bits. The result stays 0.
    var delta=unchecked((short)args[1]);var vertical=unchecked((short)args[2]);
    var segment=(ushort)(args[0]>>16);var offset=(ushort)args[0];
    _memory.WriteWord(segment,offset,(ushort)(previous.Left-delta));_memory.WriteWord(segment,(ushort)(offset+2),(ushort)(previous.Top-vertical));
    _memory.WriteWord(segment,(ushort)(offset+4),(ushort)(previous.Right+delta));_memory.WriteWord(segment,(ushort)(offset+6),(ushort)(previous.Bottom+vertical));
    break;}
   case 85:{
    b.ValidateWrite(args[3],8);var dc=Handle(args[0],Win16GuiHandleKind.Dc);var length=unchecked((short)args[2]);
    // A negative length means the text is NUL-terminated and read up to 64 KB; otherwise exactly
    // that many ANSI bytes are read.
    string text=length<0?new Win16Marshaller(_memory).ReadAnsi(new FarPointer((ushort)args[1],(ushort)(args[1]>>16)),65536):Win16NativeBuffers.Ansi.GetString(b.Read(args[1],length));
    var rectangle=b.Rect(args[3]);
    // The rectangle is written back because DrawTextW may change it.
    if(dc!=0){result=(uint)Call("DrawTextW",dc,b.Wide(text),text.Length,rectangle,(nint)(ushort)args[4]);b.WriteRect(args[3],rectangle);}break;}
   case 88:{var hwnd=Handle(args[0],Win16GuiHandleKind.Window);if(hwnd!=0)result=(uint)Call("EndDialog",hwnd,(short)args[1]);break;}
   case 92:{var hwnd=Handle(args[0],Win16GuiHandleKind.Window);var text=b.String(args[2]);if(hwnd!=0)Call("SetDlgItemTextW",hwnd,(short)args[1],text);break;}
   // A zero capacity skips validation and the native call and returns 0.
   case 93:{int capacity=(ushort)args[3];if(capacity>0)b.ValidateWrite(args[2],capacity);var hwnd=Handle(args[0],Win16GuiHandleKind.Window);
    if(hwnd!=0&&capacity>0){var utf16=b.Alloc(capacity*2);int count=(int)Call("GetDlgItemTextW",hwnd,(short)args[1],utf16,capacity);
     // A native count that leaves no room for the terminator is treated as corrupt data.
     if(count<0||count>=capacity)throw new InvalidDataException("Native dialog text count exceeds its buffer.");
     var bytes=Win16NativeBuffers.Ansi.GetBytes(Marshal.PtrToStringUni(utf16,count));
     // The ANSI bytes are cut to capacity-1 and a NUL is added; capacity 5 with text "Hello" gives
     // "Hell" plus NUL and a result of 4.
     var output=new byte[Math.Min(bytes.Length,capacity-1)+1];bytes.AsSpan(0,output.Length-1).CopyTo(output);b.Write(args[2],output);result=(uint)(output.Length-1);}break;}
   case 95:{
    if(args[2]!=0)b.ValidateWrite(args[2],2);var hwnd=Handle(args[0],Win16GuiHandleKind.Window);var success=b.Alloc(4);
    // The value counts as valid only if native success is set and it fits signed 16 bits when
    // args[3] is nonzero, otherwise 0..65535; signed -5 returns 0xFFFB, and an invalid value
    // returns 0.
    if(hwnd!=0){var value=Call("GetDlgItemInt",hwnd,(short)args[1],success,(nint)(ushort)args[3]);var ok=unchecked(Win16NativeBuffers.I32(success,0))!=0 && (((int)value>=(args[3]!=0?-32768:0))&&((int)value<=(args[3]!=0?32767:65535)));
     // The optional 16-bit success flag is written in every path, and as 0 when the window does
     // not resolve.
     if(args[2]!=0)b.Write(args[2],new byte[]{ok?(byte)1:(byte)0,0});if(ok)result=(ushort)(int)value;}
    else if(args[2]!=0)b.Write(args[2],new byte[2]);break;}
   // The style is passed as a full 32-bit value, and the rectangle is copied back only on success.
   case 102:{b.ValidateWrite(args[0],8);var rectangle=b.Rect(args[0]);result=(uint)Call("AdjustWindowRect",rectangle,(nint)args[1],(nint)(ushort)args[2]);if(result!=0)b.WriteRect(args[0],rectangle);break;}
   // A zero window is passed through as null, while a nonzero window that does not resolve skips
   // the call.
   case 125:case 127:{var hwnd=Handle(args[0],Win16GuiHandleKind.Window,true);var rectangle=b.Rect(args[1]);if(args[0]==0|| hwnd!=0){
     if(c.Ordinal==125)Call("InvalidateRect",hwnd,rectangle,(nint)(ushort)args[2]);else Call("ValidateRect",hwnd,rectangle);}break;}
   // With MF_POPUP (0x10) the item is a menu handle, so an unresolved submenu stops the append.
   case 411:{var menu=Handle(args[0],Win16GuiHandleKind.Menu);nint item=(nint)(ushort)args[2];if((args[1]&0x10)!=0)item=Handle(args[2],Win16GuiHandleKind.Menu);
    // With MF_BITMAP (4) the low word is a GDI handle, with MF_OWNERDRAW (0x100) the raw value is
    // passed, and otherwise it is a Win16 string pointer.
    nint itemData=((args[1]&4)!=0)?Handle(args[3]&0xffff,Win16GuiHandleKind.GdiObject):((args[1]&0x100)!=0?(nint)args[3]:b.String(args[3]));
    if(menu!=0&&((args[1]&0x10)==0||item!=0))result=(uint)Call("AppendMenuW",menu,(nint)(ushort)args[1],item,itemData);break;}
   case 420:result=(uint)Format(saved,b,args[0],args[1]);break;
   // Action 22 fetches a 32-bit value, rejects it if it does not fit a word, and stores it
   // little-endian at args[2]; action 23 is accepted only with a null pointer.
   case 483:if(args[0]==22){b.ValidateWrite(args[2],2);var value=b.Alloc(4);result=(uint)Call("SystemParametersInfoW",22,(nint)(ushort)args[1],value,(nint)(ushort)args[3]);
      if(result!=0){var delay=Win16NativeBuffers.I32(value,0);if(unchecked(delay<0||delay>ushort.MaxValue))throw new InvalidDataException("Keyboard delay exceeds Win16 range.");var packed=new byte[2];BinaryPrimitives.WriteUInt16LittleEndian(packed,(ushort)delay);b.Write(args[2],packed);}}
      else if(args[0]==23&&args[2]==0)result=(uint)Call("SystemParametersInfoW",23,(nint)(ushort)args[1],0,(nint)(ushort)args[3]);
      else throw new NotSupportedException("Unobserved SystemParametersInfo structure/action.");break;
  }
  // A 4-byte return is split into AX for the low word and DX for the high word, and the contract's
  // CleanupBytes are handed back to the caller.
  if(c.ReturnBytes!=0){state.AX=(ushort)result;if(c.ReturnBytes==4)state.DX=(ushort)(result>>16);}return c.CleanupBytes;
 }
 int Format(MachineState state,Win16NativeBuffers b,uint destination,uint formatPointer)
 {
  var format=new Win16Marshaller(_memory).ReadAnsi(new FarPointer((ushort)formatPointer,(ushort)(formatPointer>>16)),65536);
  // Variadic arguments start 12 bytes above SP, and each Word read advances the cursor by 2.
  int cursor=12;
  ushort Word(){var value=_memory.ReadWord(state.SS,(ushort)(state.SP+cursor));cursor+=2;return value;}
  // The low word is read first, then the high word.
  uint Dword()=>(uint)Word()|((uint)Word()<<16);
  var output=new StringBuilder();
  for(int index=0;index<format.Length;index++)
  {
   if(format[index]!='%'){output.Append(format[index]);continue;}
   if(++index>=format.Length)throw new InvalidDataException("Incomplete wsprintf conversion.");
   if(format[index]=='%'){output.Append('%');continue;}
   bool left=false,zero=false,alternate=false;
   while(index<format.Length&&(format[index]=='-'||format[index]=='0'||format[index]=='#')){left|=format[index]=='-';zero|=format[index]=='0';alternate|=format[index]=='#';index++;}
   // Width and precision above 1023 throw, and checked arithmetic turns overflow into an
   // exception.
   int width=0;while(index<format.Length&&char.IsAsciiDigit(format[index]))if((width=checked(width*10+format[index++]-'0'))>1023)throw new InvalidDataException("wsprintf field exceeds its 1024-byte contract.");
   int precision=-1;if(index<format.Length&&format[index]=='.'){for(precision=0,index++;index<format.Length&&char.IsAsciiDigit(format[index]);index++)if((precision=checked(precision*10+format[index]-'0'))>1023)throw new InvalidDataException("wsprintf precision exceeds its bound.");}
   bool longArgument=false,shortArgument=false;if(index<format.Length&&(format[index]is 'h' or 'l')){longArgument=format[index]=='l';shortArgument=format[index]=='h';index++;}
   if(index>=format.Length)throw new InvalidDataException("Incomplete wsprintf conversion.");
   string value;char conversion=format[index];
   // With h a string is a near pointer in DS, otherwise a far pointer; a null pointer prints
   // "(null)", and precision truncates the text.
   if(conversion is 'S' or 's'){uint address=shortArgument?((uint)state.DS<<16)|Word():Dword();value=address==0?"(null)":new Win16Marshaller(_memory).ReadAnsi(new FarPointer((ushort)address,(ushort)(address>>16)),65536);if(precision>=0&&value.Length>precision)value=value[..precision];}
   else if(conversion is 'C' or 'c')value=Win16NativeBuffers.Ansi.GetString(new byte[]{(byte)Word()});
   else if(conversion is 'X' or 'd' or 'i' or 'u' or 'x')
   {
    // Without l, %d and %i sign-extend the word, so 0xFFF9 prints "-7", while %u, %x and %X treat
    // it as unsigned.
    uint raw=longArgument?Dword():Word();value=(conversion is 'd' or 'i'?((int)(longArgument?raw:(uint)(short)raw)).ToString(System.Globalization.CultureInfo.InvariantCulture):raw.ToString(conversion is 'X' or 'x'?conversion.ToString():"D",System.Globalization.CultureInfo.InvariantCulture));
    // Precision pads digits after any minus sign, so "-7" with .3 becomes "-007".
    if(precision>=0){bool negative=value.StartsWith('-');value=(negative?"-":"")+value[(negative?1:0)..].PadLeft(precision,'0');}
    // The 0x prefix is added only for nonzero hex values.
    if(alternate&&conversion is 'X' or 'x'&&raw!=0)value=(conversion=='x'?"0x":"0X")+value;
   }
   else throw new NotSupportedException($"Unobserved Win16 wsprintf conversion %{conversion}.");
   // Zero padding applies only without precision and keeps the sign first: "%04d" of -7 gives
   // "-007".
   if(width>value.Length)value=left?value.PadRight(width):(zero&&precision<0&&value.StartsWith('-')?"-"+value[1..].PadLeft(width-1,'0'):value.PadLeft(width,zero&&precision<0?'0':' '));
   output.Append(value);if(output.Length>1023)throw new InvalidDataException("wsprintf output exceeds its original 1024-byte buffer limit.");
  }
  // The check is repeated on bytes because the ANSI encoding may differ in length from the
  // character count; the returned length excludes the NUL.
  var bytes=Win16NativeBuffers.Ansi.GetBytes(output+"\0");if(bytes.Length>1024)throw new InvalidDataException("wsprintf output exceeds its original buffer limit.");
  b.Write(destination,bytes);return bytes.Length-1;
 }
 /// <summary>
 /// Only flags the instance, and Invoke then throws ObjectDisposedException.
 /// </summary>
 public void Dispose()=>_disposed=true;
}
