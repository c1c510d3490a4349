/*
 * Holds the fixed status texts shown in the message area, picked by index 0 to 3.
 */
namespace Misile
{
    class MessageTable
    {
        // メッセージエリアに表示するメッセージ
        public string[] Messages = new string[]
        {
            "ゲーム中ではありません",     // 0: ゲーム中でない
            "あなたの番です",             // 1: 自分の番
            "相手の番です",               // 2: 相手の番
            "対戦相手を探しています",     // 3: 相手を探している
        };
    }
}
