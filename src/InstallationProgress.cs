/*
 * Holds an immutable progress snapshot: stage, operation, current file and action, status, overall
 * percent, stage number out of count, files done out of total, and byte counts for the current
 * file and stage. Its constructor is internal, and ProgressWork builds these snapshots.
 */
namespace SolteBex {
public sealed class InstallationProgress {
public readonly InstallStage Stage;readonly public string Operation,FilePath,Action,Status;readonly public int Percent,StageNumber,StageCount,FilesCompleted,FileCount;
readonly public long FileBytes,FileTotalBytes,StageBytes,StageTotalBytes;
internal InstallationProgress(InstallStage stage,string operation,string path,string action,string status,int percent,int stageNumber,int stageCount,int filesCompleted,int fileCount,
long fileBytes,long fileTotalBytes,long stageBytes,long stageTotalBytes){
Stage=stage;Operation=operation;FilePath=path;Action=action;Status=status;Percent=percent;StageNumber=stageNumber;StageCount=stageCount;FilesCompleted=filesCompleted;FileCount=fileCount;
FileBytes=fileBytes;FileTotalBytes=fileTotalBytes;StageBytes=stageBytes;StageTotalBytes=stageTotalBytes;}}
}
