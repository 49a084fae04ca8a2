/*
 * Rebuilds a target file as a forward-only stream by following a recipe: a header, then a fixed
 * number of operations. Each operation either copies a range from the seekable source or passes
 * literal bytes through from the recipe itself. The constructor checks the header against the
 * expected source and target sizes. Read fetches the next operation through Next whenever the
 * current one is used up, and Finish checks that the recipe ends exactly when the target length is
 * reached. Any mismatch throws.
 */
using System;
using System.IO;
using System.Text;

namespace SolteBex {
public sealed class DeltaReadStream:Stream {
readonly Stream recipe;readonly Stream source;readonly long targetLength;long position;long remaining;int operations;bool copy;bool finished;
public DeltaReadStream(Stream recipe,Stream source,long expectedSourceBytes,long expectedTargetBytes){
this.recipe=recipe;this.source=source;targetLength=expectedTargetBytes;var reader=new BinaryReader(recipe,Encoding.UTF8,true);
// The header is 8 ASCII bytes "APDELTA1", then the source length and the target length as Int64,
// then an Int32 operation count. The source's real length must also match.
if(Encoding.ASCII.GetString(reader.ReadBytes(8))!="APDELTA1"||!source.CanSeek||reader.ReadInt64()!=expectedSourceBytes||source.Length!=expectedSourceBytes||reader.ReadInt64()!=expectedTargetBytes||expectedTargetBytes<0)throw new InvalidDataException("بيانات تجهيز التعريب غير متوافقة.");
operations=reader.ReadInt32();if(operations<1||operations>10000)throw new InvalidDataException("عدد خطوات التجهيز غير صالح.");}
void Next(){if(operations<=0)throw new InvalidDataException("بيانات التجهيز ناقصة.");var reader=new BinaryReader(recipe,Encoding.UTF8,true);int operation=reader.ReadByte();operations--;
// Type 1 copies a source range: offset 100 with length 50 needs a source of at least 150 bytes.
// The source is repositioned here, so nothing else may move it while reading.
if(operation==1){long sourcePosition=reader.ReadInt64();remaining=reader.ReadInt64();if(sourcePosition<0||remaining<1||sourcePosition>source.Length||remaining>source.Length-sourcePosition)throw new InvalidDataException("خطوة تجهيز خارج حدود الملف الأصلي.");source.Position=sourcePosition;copy=true;}
else if(operation==2){remaining=reader.ReadInt64();copy=false;}else throw new InvalidDataException("خطوة تجهيز غير معروفة.");
// Every operation must yield at least one byte without passing the target length. For example, at
// position 900 of 1000, a length of 200 is rejected.
if(remaining<1||remaining>targetLength-position)throw new InvalidDataException("حجم تجهيز غير صالح.");}
/// <summary>
/// Finish succeeds once, and only if the last operation is fully used, no operations remain and the
/// recipe has no trailing byte.
/// </summary>
void Finish(){if(finished)return;if(remaining!=0||operations!=0||recipe.ReadByte()!=-1)throw new InvalidDataException("بيانات إضافية غير متوقعة.");finished=true;}
public override int Read(byte[] buffer,int offset,int count){if(buffer==null)throw new ArgumentNullException("buffer");if(offset<0||count<0||count>buffer.Length-offset)throw new ArgumentOutOfRangeException();if(position==targetLength){Finish();return 0;}if(count==0)return 0;if(remaining==0)Next();
// A read is clamped to the current operation's remainder, so one call never spans two operations.
// Literal bytes come straight from the recipe.
Stream input=copy?source:recipe;int read=input.Read(buffer,offset,(int)Math.Min(count,remaining));if(read==0)throw new EndOfStreamException("ملف التجهيز غير مكتمل.");
position+=read;remaining-=read;if(position==targetLength)Finish();return read;}
public override bool CanRead{get{return true;}}public override bool CanSeek{get{return false;}}public override bool CanWrite{get{return false;}}
public override long Length{get{return targetLength;}}public override long Position{get{return position;}set{throw new NotSupportedException();}}
public override void Flush(){}public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}public override void SetLength(long length){throw new NotSupportedException();}
public override void Write(byte[] buffer,int offset,int count){throw new NotSupportedException();}}}
