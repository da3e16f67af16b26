/*
 * Generic reply: a success flag plus data of any type.
 */
namespace Terminus.DAL.Models.LocalModels.Authentication;

public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T Data { get; set; }
}
