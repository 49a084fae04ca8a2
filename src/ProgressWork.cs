/*
 * Tracks one install or rollback run and turns its stage, file and byte counts into
 * InstallationProgress snapshots for an observer. Callers announce a stage with Stage, each file
 * with File and each read pass with Pass. They feed bytes through Advance, directly or via Hash
 * and Copy, mark files with Done, and end with Complete or Fail. Each stage owns a percent window;
 * inside it, progress is measured by bytes when a byte total is known and by finished files
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SolteBex {
internal sealed class ProgressWork {
readonly Action<InstallationProgress> observer;readonly Stopwatch clock=Stopwatch.StartNew();
string operation;int number,stages,low,high,completed,count,lastPercent;
string path="",action="",status="RUNNING";InstallStage stage;long lastEmission,bytes,total,fileBytes,fileTotal;
/// <summary>
/// The stage count defaults to 9 for INSTALL and 6 otherwise, until Stage sets it.
/// </summary>
public ProgressWork(Action<InstallationProgress> observer,string operation){this.observer=observer;this.operation=operation;number=1;stages=operation=="INSTALL"?9:6;}
/// <summary>
/// Resetting lastPercent lets the rollback percent start below where the install reached.
/// </summary>
public void Recovery(){operation="ROLLBACK";lastPercent=0;}
public void Stage(InstallStage value,int index,int stageCount,int start,int end,int files,long workBytes){stage=value;number=index;stages=stageCount;low=start;high=end;completed=0;count=files;
bytes=0;total=Math.Max(0,workBytes);path=action="";fileBytes=fileTotal=0;Publish(true);}
public void File(string relative){path=relative;action="";fileBytes=fileTotal=0;Publish(true);}
public void Pass(string title,long length){action=title;fileBytes=0;fileTotal=Math.Max(0,length);Publish(true);}
/// <summary>
/// Byte updates publish only if at least 100 ms have passed since the last snapshot; every other
/// call publishes at once.
/// </summary>
public void Advance(int length){fileBytes+=length;bytes+=length;if(clock.ElapsedMilliseconds-lastEmission>=100)Publish(false);}
public void Done(){completed=Math.Min(count,completed+1);Publish(true);}
public void Complete(){status="COMPLETED";lastPercent=100;stage=InstallStage.Finalizing;number=stages;path=action="";fileBytes=fileTotal=0;completed=count;Publish(true);}
public void Fail(){status="FAILED";Publish(true);}
void Publish(bool force){double item=total>0?Math.Min(1,(double)bytes/total):count>0?(double)completed/count:0;
// For a window of 20 to 60 with 250 of 1000 bytes done, the percent is 20 + 40 × 0.25 = 30. The
// percent never drops and stays at most 99 until Complete sets 100.
if(status!="COMPLETED")lastPercent=Math.Max(lastPercent,Math.Min(99,low+(int)((high-low)*item)));
lastEmission=clock.ElapsedMilliseconds;if(observer==null)return;
// Byte values are clamped to their totals, and observer exceptions are swallowed so that reporting
// cannot stop the work.
try{observer(new InstallationProgress(stage,operation,path,action,status,lastPercent,number,stages,completed,count,Math.Min(fileBytes,fileTotal),fileTotal,Math.Min(bytes,total),total));}catch(Exception){}}
/// <summary>
/// The wrapper reports every chunk to Advance as Engine.Hash reads it. Disposing the wrapper does
/// not close input.
/// </summary>
public string Hash(Stream input,long length,string title){Pass(title,length);using(var counted=new CountedRead(input,Advance))return Engine.Hash(counted);}
public string HashFile(string file,string title="فحص الملف"){using(var input=System.IO.File.OpenRead(file))return Hash(input,input.Length,title);}
/// <summary>
/// Copies in 128 KB chunks until the input ends; length only sets the pass total shown to the
/// observer.
/// </summary>
public void Copy(Stream input,Stream output,long length,string title){Pass(title,length);byte[] scratch=new byte[131072];int count;while((count=input.Read(scratch,0,scratch.Length))!=0){output.Write(scratch,0,count);Advance(count);}}
/// <summary>
/// Wraps a stream as read-only and forward-only, reporting only positive read counts.
/// </summary>
sealed class CountedRead:Stream{readonly Stream input;readonly Action<int> read;
public CountedRead(Stream input,Action<int> read){this.input=input;this.read=read;}
public override int Read(byte[] buffer,int offset,int count){int result=input.Read(buffer,offset,count);if(result>0)read(result);return result;}
public override bool CanRead{get{return true;}}public override bool CanSeek{get{return false;}}public override bool CanWrite{get{return false;}}
public override long Length{get{throw new NotSupportedException();}}
public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
public override void Flush(){}
public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}
public override void SetLength(long value){throw new NotSupportedException();}
public override void Write(byte[] buffer,int offset,int count){throw new NotSupportedException();}}}}
