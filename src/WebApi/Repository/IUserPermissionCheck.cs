namespace net.syreRa.WebApi.Repository
{
    /// <summary>用户权限检查</summary>
    public interface IUserPermissionCheck
    {
        /// <summary>检查用户是否有 controller/action 的权限</summary>
        bool CheckUserPermission(int userId, string controller, string action, string permissionKey = "A");
    }
}
