/*
 * Result envelopes carrying a success flag, message, data and error code, in an untyped form with
 * object data and a typed form ResponseData<T>. Implicit conversions move values between the two
 * forms, so factories such as BadRequest can build one form and return the other. Factories leave
 * Success false unless they set it. The typed Pipe, CheckNull and Catch methods chain steps so
 * that a failure passes its message along and skips later work, and BatchResult gathers many typed
 * results into one with separate success and failure lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace net.syreRa.Models.json
{
    /// <summary>
    /// 标准响应
    /// </summary>
    public struct ResponseData
    {
        /// <summary>
        /// 接口返回是否正常\数据是否处理成功，默认值为false
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// 说明信息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// 错误代码
        /// </summary>
        public int Code { get; set; }


        /// <summary>
        /// 报错
        /// </summary>
        /// <returns></returns>
        public static ResponseData Error(string msg, object data = null, int code = -1)
        {
            // Success is not set, so it stays false; the code defaults to -1.
            return new ResponseData()
            {
                Message = msg,
                Data = data,
                Code = code
            };
        }
        /// <summary>
        /// 错误请求
        /// <para> 400 </para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="paramName"></param>
        /// <param name="rawValue"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static ResponseData BadRequest<T>(string paramName, T rawValue, string errorMessage)
        {
            // The typed value is returned as ResponseData through the implicit operator on
            // ResponseData<T>; Data holds a one-element array describing the bad parameter.
            return new ResponseData<object>()
            {
                Success = false,
                Code = 400,
                Message = $"输入参数错误",
                Data = new ParameterError<string, T, string>[] { new(paramName, rawValue, errorMessage) }
            };
        }
        /// <summary>
        /// 报错
        /// </summary>
        /// <returns></returns>
        public static ResponseData<TT> Error<TT>(string msg, TT data, int code = -1)
        {
            return new ResponseData<TT>()
            {
                Data = data,
                Message = msg,
                Code = code
            };
        }

        /// <summary>
        /// On success, Code stays 0 and Message stays null.
        /// </summary>
        public static ResponseData Ok(object data = null)
        {
            return new ResponseData()
            {
                Success = true,
                Data = data
            };
        }
        public static ResponseData<TT> Ok<TT>(TT data)
        {
            return new ResponseData<TT>()
            {
                Success = true,
                Data = data
            };
        }
        /// <summary>
        /// 返回值 资源不存在
        /// </summary>
        /// <returns></returns>
        public static ResponseData<TResult> NotFound<TResult>()
        {
            return new ResponseData<TResult>()
            {
                Success = false,
                Code = 404,
                Message = "Not Found"
            };
        }

        /// <summary>
        /// 批量操作返回
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="resultList"></param>
        /// <returns></returns>
        public static ResponseData<Batch<T>> BatchResult<T>(IEnumerable<ResponseData<T>> resultList)
        {
            // All returns true for an empty sequence, so an empty list is reported as "全部失败" with
            // code 90001 and no fail items. resultList is enumerated here, and again whenever the
            // lazy lists below are read.
            if (resultList.All(d => !d.Success))
            {
                return new ResponseData<Batch<T>>()
                {
                    Success = false,
                    Data = Batch<T>.Fail(resultList),
                    Message = "全部失败",
                    Code = 90001
                };
            }
            return new ResponseData<Batch<T>>()
            {
                Success = true,
                Data = Batch<T>.Create(resultList)
            };
        }



        public struct Batch<TResult>
        {
            /// <summary>
            /// 成功返回列表
            /// </summary>
            public IEnumerable<TResult> Success { get; set; }
            /// <summary>
            /// 失败返回列表
            /// </summary>
            public IEnumerable<BatchItem> Fails { get; set; }

            /// <summary>
            /// 是否为空
            /// </summary>
            [JsonIgnore]
            public readonly bool IsEmpty => Success == null && Fails == null;

            /// <summary>
            /// 批量操作统一返回
            /// </summary>
            /// <param name="resultList"></param>
            /// <returns></returns>
            public static Batch<TResult> Create(IEnumerable<ResponseData<TResult>> resultList)
            {
                // Both lists are deferred LINQ queries over resultList and are evaluated each time
                // they are enumerated, for example during serialization. Failed items keep their
                // Message and Code, while succeeded items contribute only their Data.
                return new()
                {
                    Fails = resultList
                   .Where(i => !i.Success).Select(i => new BatchItem(i.Message, i.Code)),
                    Success = resultList
                   .Where(i => i.Success).Select(i => i.Data)
                };
            }
            /// <summary>
            /// 全部失败
            /// </summary>
            /// <param name="resultList">结果集</param>
            /// <returns></returns>
            public static Batch<TResult> Fail(IEnumerable<ResponseData<TResult>> resultList)
            {
                // Every item is listed as failed regardless of its Success flag, and Success stays
                // null.
                return new()
                {
                    Fails = resultList
                   .Select(i => new BatchItem(i.Message, i.Code)) //不管 i.Success
                };
            }
            public struct BatchItem
            {
                public string Message { get; set; }
                public int Code { get; set; }
                internal BatchItem(string msg, int code)
                {
                    Message = msg;
                    Code = code;
                }
            }
        }
        /// <summary>
        /// 未实现
        /// </summary>
        /// <returns></returns>
        public static ResponseData NotImplemented()
            => Error("未实现", null, 500);
        /// <summary>
        /// 未实现
        /// </summary>
        /// <returns></returns>
        public static Task<ResponseData> NotImplementedAsync()
            => Task.FromResult(Error("未实现", null, 500));

        /// <summary>
        /// 是否为空
        /// </summary>
        [JsonIgnore]
        public readonly bool IsEmpty => !Success && Code == 0 && Data == default && Message == null;
    }

    /// <summary>
    /// 标准响应
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public struct ResponseData<T>
    {
        /// <summary>
        /// 接口返回是否正常\数据是否处理成功，默认值为false
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// 说明信息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public T Data { get; set; }
        /// <summary>
        /// 错误代码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 报错
        /// </summary>
        /// <returns></returns>
        public static ResponseData<T> Error(string msg, int code = -1)
        {
            // Data keeps default(T) and Success stays false.
            return new ResponseData<T>()
            {
                Message = msg,
                Code = code
            };
        }

        /// <summary>
        /// 报错
        /// </summary>
        /// <returns></returns>
        public static ResponseData<T> Error(string msg, T data, int code = -1)
        {
            return new ResponseData<T>()
            {
                Data = data,
                Message = msg,
                Code = code
            };
        }
        /// <summary>
        /// 报错
        /// </summary>
        /// <returns></returns>
        public static ResponseData<T> Error(ResponseData result, int code = -1)
        {
            // Only the message is carried over: the source's Data and Code are dropped, and Code
            // becomes the argument, which is -1 unless given.
            return new ResponseData<T>()
            {
                Message = result.Message,
                Code = code
            };
        }
        public static ResponseData<T> Ok(T data)
        {
            return new ResponseData<T>()
            {
                Success = true,
                Data = data
            };
        }

        /// <summary>
        /// 管线链
        /// </summary>
        /// <typeparam name="Tout"></typeparam>
        /// <param name="action"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public readonly ResponseData<Tout> Pipe<Tout>(Func<T, ResponseData<Tout>> action, string errorMsg = "")
        {
            // On failure, action is not called, and the message falls back to errorMsg only when
            // Message is null. On success, the action's result is returned as is, including its
            // own Success and Code.
            if (!Success) return ResponseData<Tout>.Error(Message ?? errorMsg, -1);
            return action(Data);
        }

        /// <summary>
        /// 管线链
        /// </summary>
        /// <typeparam name="Tout"></typeparam>
        /// <param name="action"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public readonly ResponseData<Tout> Pipe<Tout>(Func<T, bool> check, Func<T, Tout> action, string errorMsg = "")
        {
            // Unlike the overload above, a null Message passes through without falling back to
            // errorMsg.
            if (!Success) return ResponseData<Tout>.Error(Message, -1);
            // A failed check, or a null result from action, gives errorMsg, or "异常错误" when
            // errorMsg is blank; a non-null result is wrapped with Ok.
            if (!check(Data)) return ResponseData<Tout>.Error(string.IsNullOrWhiteSpace(errorMsg) ? "异常错误" : errorMsg, -1);
            Tout res = action(Data);
            if (res is null) return ResponseData<Tout>.Error(string.IsNullOrWhiteSpace(errorMsg) ? "异常错误" : errorMsg, -1);
            return ResponseData<Tout>.Ok(res);
        }

        /// <summary>
        /// 管线链
        /// </summary>
        /// <typeparam name="Tout"></typeparam>
        /// <param name="action"></param>
        /// <param name="getError"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public readonly ResponseData<Tout> Pipe<Tout>(Func<T, bool> check, Func<T, Tout> action, Func<T, string> getError, string errorMsg = "")
        {
            if (!Success) return ResponseData<Tout>.Error(Message, -1);
      
            if (!check(Data)) 
            {
                // getError receives the same Data, so the message can describe why the check
                // failed; a blank return falls back to errorMsg, which may itself be empty.
                var errorData = getError(Data);
                return ResponseData<Tout>.Error(string.IsNullOrWhiteSpace(errorData) ? errorMsg : errorData, -1);
            }
            var res = action(Data);
            if (res is null)
            {
                var errorData = getError(Data);
                return ResponseData<Tout>.Error(string.IsNullOrWhiteSpace(errorData) ? errorMsg : errorData, -1);
            }
            return ResponseData<Tout>.Ok(res);
        }

        /// <summary>
        /// action runs only for its side effect and only when checkFail returns true; the struct
        /// itself is returned unchanged in both cases.
        /// </summary>
        public readonly ResponseData<T> Catch(Func<ResponseData<T>,bool> checkFail, Action<ResponseData<T>> action)
        {
            if (!checkFail(this))
                return this;
            action(this);
            return this;
        }
        /// <summary>
        /// 检查Data是否为null
        /// <para>检查当前是否已经失败，若失败则返回原错误信息，若Data为null则直接返回 errorMsg 的错误信息</para>
        /// </summary>
        /// <param name="errorMsg">当 <see cref="Data"/> 为null时返回的错误信息</param>
        /// <returns></returns>
        public readonly ResponseData<T> CheckNull(string errorMsg)
        {
            // A failure is rebuilt with code -1, dropping its original Code and Data.
            if (!Success) return ResponseData<T>.Error(Message, -1);
            if (Data == null) return ResponseData<T>.Error(errorMsg, -1);
            return this;
        }

        /// <summary>
        /// 获取结果集
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <returns></returns>
        public readonly TResult Pipe<TResult>(Func<T, TResult> func, TResult dv)
        {
            // This returns dv when the result failed or Data is null, so func never receives null;
            // IsSuccess below follows the same rule.
            if (!Success || Data == null) return dv;
            return func(Data);
        }

        /// <summary>
        /// 获取结果集
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <returns></returns>
        public readonly TResult IsSuccess<TResult>(Func<T, TResult> func, TResult dv)
        {
            if (!Success || Data == null) return dv;
            return func(Data);
        }
        /// <summary>
        /// Equals is not overridden in this struct, so this uses ValueType.Equals, which compares
        /// every field of the two values.
        /// </summary>
        public static bool operator ==(ResponseData<T> left, ResponseData<T> right)
         => left.Equals(right);
        public static bool operator !=(ResponseData<T> left, ResponseData<T> right)
            => !left.Equals(right);
        /// <summary>
        /// Data survives only when the object is a T: with T as int, Data "5" becomes 0, while
        /// Success, Code and Message are copied.
        /// </summary>
        public static implicit operator ResponseData<T>(ResponseData r)
            => new()
            {
                Success = r.Success,
                Data = r.Data is T v1 ? v1 : default,
                Code = r.Code,
                Message = r.Message
            };
        /// <summary>
        /// Value-type Data is boxed into the object property.
        /// </summary>
        public static implicit operator ResponseData(ResponseData<T> r)
        => new()
        {
            Success = r.Success,
            Data = r.Data,
            Code = r.Code,
            Message = r.Message
        };

        public readonly override int GetHashCode()
        {
            // Failures hash by Code, or by Message when Code is 0; successes hash by Data, or by a
            // constant when Data is null.
            if (!Success)
            {
                if (Code == 0) return Message?.GetHashCode() ?? 0;
                return Code.GetHashCode();
            }
            if (Data != null) return Data.GetHashCode();
            return true.GetHashCode();
        }

        /// <summary>
        /// 是否为空
        /// </summary>
        [JsonIgnore]
        public readonly bool IsEmpty => !Success && Code == 0 && Data == null && Message == null;
    }
}
