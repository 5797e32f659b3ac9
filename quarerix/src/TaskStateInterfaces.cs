/// <summary>
/// The iterator interfaces that the TaskStateTypes state holders list. The holders implement no
/// members of them, so these declare none.
/// </summary>
internal abstract class AwaitableBase<T> {
}
internal interface IStateProvider {
}
internal interface IAwaiter<T> {
}
internal interface IRefreshable {
}
internal interface IStateHolder {
}
