' @SELRIZO UiAdapter begin
' Target form: {{FORM}}
' Generated UI adapter: vba-uitest writes to and reads the one loaded {{FORM}} through these functions. prepare replaces this block.
Public Function SELRIZO_UiWrite(ByVal controlPath As String, ByVal operation As String, ByVal newValue As String, ByVal itemIndex As String) As String
    Dim target As Object
    On Error GoTo failed
    Set target = SELRIZO_UiFind(controlPath)
    Select Case LCase$(operation)
        Case "click"
            ' Setting Value raises Click on a CommandButton and selects an OptionButton.
            If TypeName(target) = "CheckBox" Or TypeName(target) = "ToggleButton" Then
                target.Value = Not CBool(target.Value)
            Else
                target.Value = True
            End If
        Case "set"
            target.Value = newValue
        Case "select"
            target.ListIndex = CLng(itemIndex)
        Case Else
            SELRIZO_UiWrite = "unsupported operation: " & operation
            Exit Function
    End Select
    SELRIZO_UiWrite = "ok"
    Exit Function
failed:
    SELRIZO_UiWrite = "error " & Err.Number & ": " & Err.Description
End Function

' Path parts are separated by "/" (or "."); a MultiPage part is followed by its page name. An empty path gives the form.
Private Function SELRIZO_UiFind(ByVal controlPath As String) As Object
    Dim candidate As Object, found As Object, loadedCount As Long, part As Variant
    For Each candidate In VBA.UserForms
        If StrComp(TypeName(candidate), "{{FORM}}", vbTextCompare) = 0 Then
            loadedCount = loadedCount + 1: Set found = candidate
        End If
    Next
    If loadedCount <> 1 Then Err.Raise vbObjectError + 28903, "SELRIZO.UiAdapter", "Expected exactly one loaded {{FORM}}; found " & loadedCount
    If Len(controlPath) > 0 Then
        For Each part In Split(Replace(controlPath, ".", "/"), "/")
            If TypeName(found) = "MultiPage" Then Set found = found.Pages(part) Else Set found = found.Controls(part)
        Next
    End If
    Set SELRIZO_UiFind = found
End Function

' Runtime geometry of the loaded form as JSON: sizes, scroll offsets and every control in its container.
Public Function SELRIZO_UiGeometry() As String
    Dim f As Object
    Set f = SELRIZO_UiFind("")
    SELRIZO_UiGeometry = "{" & SELRIZO_UiGeomAttr("form", "{{FORM}}") & "," & SELRIZO_UiGeomAttr("caption", f.Caption) & "," & SELRIZO_UiGeomAttr("width", f.Width) & "," & SELRIZO_UiGeomAttr("height", f.Height) & "," & SELRIZO_UiGeomAttr("insideWidth", f.InsideWidth) & "," & SELRIZO_UiGeomAttr("insideHeight", f.InsideHeight) & "," & SELRIZO_UiGeomScroll(f) & ",""controls"":[" & SELRIZO_UiGeomChildren(f, "") & "]}"
End Function

Private Function SELRIZO_UiGeomChildren(ByVal container As Object, ByVal containerPath As String) As String
    Dim ctl As Object, pg As Object, entries As String, pageList As String, entry As String, childPath As String, ctlCaption As Variant, ctlValue As Variant
    For Each ctl In container.Controls
        If ctl.Parent Is container Then
            If Len(containerPath) = 0 Then childPath = ctl.Name Else childPath = containerPath & "/" & ctl.Name
            ctlCaption = Null: ctlValue = Null
            On Error Resume Next
            ctlCaption = ctl.Caption
            ctlValue = ctl.Value
            On Error GoTo 0
            entry = "{" & SELRIZO_UiGeomAttr("path", childPath) & "," & SELRIZO_UiGeomAttr("type", TypeName(ctl)) & "," & SELRIZO_UiGeomAttr("left", ctl.Left) & "," & SELRIZO_UiGeomAttr("top", ctl.Top) & "," & SELRIZO_UiGeomAttr("width", ctl.Width) & "," & SELRIZO_UiGeomAttr("height", ctl.Height) & "," & SELRIZO_UiGeomAttr("visible", ctl.Visible) & "," & SELRIZO_UiGeomAttr("enabled", ctl.Enabled) & "," & SELRIZO_UiGeomAttr("caption", ctlCaption) & "," & SELRIZO_UiGeomAttr("value", ctlValue)
            If TypeName(ctl) = "MultiPage" Then
                pageList = ""
                For Each pg In ctl.Pages
                    If Len(pageList) > 0 Then pageList = pageList & ","
                    pageList = pageList & "{" & SELRIZO_UiGeomAttr("path", childPath & "/" & pg.Name) & "," & SELRIZO_UiGeomAttr("caption", pg.Caption) & "," & SELRIZO_UiGeomScroll(pg) & ",""controls"":[" & SELRIZO_UiGeomChildren(pg, childPath & "/" & pg.Name) & "]}"
                Next
                entry = entry & ",""pages"":[" & pageList & "]"
            ElseIf TypeName(ctl) = "Frame" Then
                entry = entry & "," & SELRIZO_UiGeomScroll(ctl) & ",""controls"":[" & SELRIZO_UiGeomChildren(ctl, childPath) & "]"
            End If
            If Len(entries) > 0 Then entries = entries & ","
            entries = entries & entry & "}"
        End If
    Next
    SELRIZO_UiGeomChildren = entries
End Function

Private Function SELRIZO_UiGeomScroll(ByVal container As Object) As String
    SELRIZO_UiGeomScroll = SELRIZO_UiGeomAttr("scrollLeft", container.ScrollLeft) & "," & SELRIZO_UiGeomAttr("scrollTop", container.ScrollTop)
End Function

Private Function SELRIZO_UiGeomAttr(ByVal attrName As String, ByVal attrValue As Variant) As String
    Dim jsonText As String
    Select Case VarType(attrValue)
        Case vbNull, vbEmpty
            jsonText = "null"
        Case vbBoolean
            jsonText = IIf(attrValue, "true", "false")
        Case vbByte, vbInteger, vbLong, vbSingle, vbDouble, vbCurrency, vbDecimal
            ' Str$ always uses "." and drops the leading zero (" .5"), which JSON needs.
            jsonText = Trim$(Str$(attrValue))
            If Left$(jsonText, 1) = "." Then jsonText = "0" & jsonText
            If Left$(jsonText, 2) = "-." Then jsonText = "-0" & Mid$(jsonText, 2)
        Case Else
            jsonText = CStr(attrValue)
            jsonText = Replace(jsonText, "\", "\\")
            jsonText = Replace(jsonText, """", "\""")
            jsonText = Replace(jsonText, vbCr, "\r")
            jsonText = Replace(jsonText, vbLf, "\n")
            jsonText = Replace(jsonText, vbTab, "\t")
            jsonText = """" & jsonText & """"
    End Select
    SELRIZO_UiGeomAttr = """" & attrName & """:" & jsonText
End Function
' @SELRIZO UiAdapter end
