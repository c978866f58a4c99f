/// <summary>
/// Ghost upload states, with CanAttemptToUpload (0) first and then three named failure cases.
/// </summary>
public enum EGhostUploadState {
	CanAttemptToUpload,
	InvalidData,
	FileSizeTooLarge,
	CompletionTimeTooLong
}
