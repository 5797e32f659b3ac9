Option Explicit
' @SELRIZO form test runtime (shared; form-test prepare --framework writes it, otherwise prepare copies the FT* bridge helpers into the form).
' Test functions record cases with FTAssert and return FTReport() for form-test run.
Private mFTCases As Collection

Public Function FTArgCount(ByRef args As Variant) As Long
    If Not IsArray(args) Then Exit Function
    FTArgCount = UBound(args) - LBound(args) + 1
End Function

Public Sub FTRequireArgs(ByRef args As Variant, ByVal expected As Long)
    If FTArgCount(args) <> expected Then Err.Raise vbObjectError + 28802, "SELRIZO.FormTest", "Expected " & expected & " argument(s), got " & FTArgCount(args)
End Sub

Public Function FTBridgeResult(ByVal resultValue As Variant) As Object
    Dim result As Object
    Set result = CreateObject("Scripting.Dictionary")
    result.Add "success", True
    result.Add "value", resultValue
    Set FTBridgeResult = result
End Function

Public Function FTBridgeError(ByVal errorNumber As Long, ByVal errorSource As String, ByVal errorDescription As String) As Object
    Dim result As Object
    Set result = CreateObject("Scripting.Dictionary")
    result.Add "success", False
    result.Add "number", errorNumber
    result.Add "source", errorSource
    result.Add "description", errorDescription
    Set FTBridgeError = result
End Function

Public Sub FTAssert(ByVal caseName As String, ByVal passed As Boolean)
    If mFTCases Is Nothing Then Set mFTCases = New Collection
    mFTCases.Add Array(caseName, passed)
End Sub

Public Function FTReport(Optional ByVal suite As String = "FormTest") As String
    Dim entry As Variant, cases As String, total As Long, failed As Long
    If Not mFTCases Is Nothing Then
        For Each entry In mFTCases
            total = total + 1
            If Not entry(1) Then failed = failed + 1
            If total > 1 Then cases = cases & ","
            cases = cases & "{""name"":" & FTJsonText(entry(0)) & ",""passed"":" & IIf(entry(1), "true", "false") & "}"
        Next
    End If
    Set mFTCases = Nothing
    FTReport = "{""success"":" & IIf(failed = 0, "true", "false") & ",""suite"":" & FTJsonText(suite) & ",""cases"":[" & cases & "],""total"":" & total & ",""passed"":" & (total - failed) & ",""failed"":" & failed & "}"
End Function

Private Function FTJsonText(ByVal rawText As String) As String
    rawText = Replace(rawText, "\", "\\")
    rawText = Replace(rawText, """", "\""")
    rawText = Replace(rawText, vbCr, "\r")
    rawText = Replace(rawText, vbLf, "\n")
    rawText = Replace(rawText, vbTab, "\t")
    FTJsonText = """" & rawText & """"
End Function
