/*
 * Saves a sample profile to the database named by the only argument, reads it back and prints it,
 * then prints a today request for it as JSON; otherwise prints usage and returns 1.
 */
using System.Text.Json;
using Fortune.Core;

if (args.Length != 1)
{
    Console.Error.WriteLine("사용법: dotnet run --project examples/Fortune.Example -- <데이터베이스 경로>");
    return 1;
}

var store = new ProfileStore(args[0]);
await store.SaveAsync(new Profiles(new Profile(" 홍길동 ", "male", "1990-05-17", "07:30", "solar", false)));
var user = (await store.LoadAsync()).User!;
Console.WriteLine(user);

var request = FortuneRequest.Create(user, null, "today", FortuneRequest.TodayKst, FortuneRequest.TodayKst);
Console.WriteLine(JsonSerializer.Serialize(request, JsonDefaults.Options));
return 0;
