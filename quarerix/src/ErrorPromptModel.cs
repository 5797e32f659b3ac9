/*
 * A mutable data holder for one detected prompt. It pairs the prompt's text and detection time
 * with its VbaErrorEvidence and button choices. Every property reads or writes its backing field
 * directly, with no validation.
 */
using System.Collections.Generic;
using SELRIZO.Shared;

internal sealed class ErrorPromptModel
{
	private VbaErrorEvidence errorEvidence;

	private string title;

	private string message;

	private string clickedButton;

	private System.DateTime detectedAt;

	private bool isInputBox;

	/// <summary>
	/// Starts as an empty list so readers can enumerate it without a null check. The setter accepts
	/// any list, including null, and stores the reference as given.
	/// </summary>
	private List<string> availableButtons = new System.Collections.Generic.List<string>();

	public VbaErrorEvidence ErrorEvidence
	{
		get
		{
			return errorEvidence;
		}
		set
		{
			errorEvidence = value;
		}
	}

	public string Title
	{
		get
		{
			return title;
		}
		set
		{
			title = value;
		}
	}

	public string Message
	{
		get
		{
			return message;
		}
		set
		{
			message = value;
		}
	}

	public string ClickedButton
	{
		get
		{
			return clickedButton;
		}
		set
		{
			clickedButton = value;
		}
	}

	public System.DateTime DetectedAt
	{
		get
		{
			return detectedAt;
		}
		set
		{
			detectedAt = value;
		}
	}

	public bool IsInputBox
	{
		get
		{
			return isInputBox;
		}
		set
		{
			isInputBox = value;
		}
	}

	public List<string> AvailableButtons
	{
		get
		{
			return availableButtons;
		}
		set
		{
			availableButtons = value;
		}
	}
}
