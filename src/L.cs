/*
 * Translates launcher interface text from Portuguese into Turkish, English or Spanish, using the
 * Portuguese sentence itself as the lookup key. One static field holds the current language code.
 * Set limits that code to four values, and each lookup reads it through Cur to pick one of three
 * dictionaries; Portuguese has no dictionary at all. T returns the translation, or the input
 * unchanged when the language is Portuguese or the text has no entry. F runs string.Format on the
 * result, and Pt searches the current dictionary backwards to recover the Portuguese key. No call
 * order is required: before any Set the language is Portuguese, and a later Set only affects
 * lookups made after it.
 */
using System;
using System.Collections.Generic;

namespace BelbeFen
{
    // Idioma do launcher (pt/tr/en/es). Português = fonte; os outros são traduções com a chave em português.
    public static class L
    {
        /// <summary>
        /// Current language code, shared by every member. It starts as "pt", so lookups work before
        /// Set is ever called. Set is the only writer and passes everything through Valid first, so
        /// the field only ever holds "pt", "tr", "en" or "es". Strings already returned by T are
        /// not updated when the code changes later; callers must look the text up again to show it
        /// in the new language.
        /// </summary>
        static string _code = "pt";
        /// <summary>
        /// True only when the language is Turkish. For "en" and "es" this returns false just as it
        /// does for "pt", so it cannot be used to tell Portuguese apart from the other translated
        /// languages; Code gives the exact value.
        /// </summary>
        public static bool Tr { get { return _code == "tr"; } }
        /// <summary>
        /// Read-only view of the stored code; it returns one of the four values that Valid accepts,
        /// never null, because Set replaces anything else with "pt".
        /// </summary>
        public static string Code { get { return _code; } }

        /// <summary>
        /// Switches the language for all later calls to T, F, Server and Pt. Any code that Valid
        /// rejects falls back to Portuguese instead of raising an error. For example, Set("EN") or
        /// Set(null) both leave the launcher in Portuguese, while Set("es") selects MapEs.
        /// </summary>
        public static void Set(string code)
        {
            // Rejected codes are replaced with "pt" instead of being stored. This keeps _code
            // inside the four known values, so Cur never sees an unknown code, and Pt and T can
            // treat a null dictionary as meaning Portuguese.
            _code = Valid(code) ? code : "pt";
        }

        // Idiomas disponíveis no launcher.
        public static bool Valid(string code)
        {
            // Exact, case-sensitive string comparison against the four codes. "PT", " pt" and
            // regional forms such as "en-US" are rejected, and null is rejected because == between
            // a null string and a literal is false. A new language needs an entry here, a
            // dictionary, and a branch in Cur; otherwise Set keeps turning its code into "pt".
            return code == "pt" || code == "tr" || code == "en" || code == "es";
        }

        /// <summary>
        /// Turkish table, selected by Cur only when the code is "tr". Keys must match, character
        /// for character, the Portuguese text that callers pass in, including trailing spaces, "\n"
        /// line breaks and the difference between "..." and the single "…" character.
        /// "Conectando..." and "Conectando…" are two separate entries for that reason. Because the
        /// collection initializer calls Add, a repeated key would throw while the class is being
        /// initialized, and every later use of L would fail. A key missing here simply shows in
        /// Portuguese, and values carrying {0} must keep that placeholder for F. The language
        /// labels "PORTUGUÊS" and "TÜRKÇE" map to themselves, so they look the same in every
        /// language.
        /// </summary>
        static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            /* tela */
            { "Escolha o servidor", "Sunucu seçin" },
            { "Escolha um servidor para entrar.", "Girmek için bir sunucu seçin." },
            { "Manutenção", "Bakımda" },
            { "Desligado", "Kapalı" },
            { "Novo", "Yeni" },
            { "Aberto", "Açık" },
            { "último", "son" },
            { "Cadastrar", "Kayıt Ol" },
            { "Entrar", "Giriş Yap" },
            { "ou", "veya" },
            { "Usuário (3 a 16: letras, números, _)", "Kullanıcı adı (3-16: harf, rakam, _)" },
            { "Senha (mínimo 6 caracteres)", "Şifre (en az 6 karakter)" },
            { "Confirmar senha", "Şifreyi onayla" },
            { "E-mail", "E-posta" },
            { "Li e aceito os", "Okudum, kabul ediyorum:" },
            { "Termos de Uso", "Kullanım Koşulları" },
            { "Criar conta", "Hesap oluştur" },
            { "Usuário", "Kullanıcı adı" },
            { "Senha", "Şifre" },
            { "Lembrar senha neste computador", "Şifreyi bu bilgisayarda hatırla" },
            { "Ainda não tem conta?\nCrie a sua ao lado — é grátis!", "Henüz hesabın yok mu?\nYanda oluştur — ücretsiz!" },
            { "Servidor de fãs gratuito e sem fins comerciais.", "Ücretsiz ve ticari olmayan hayran sunucusu." },
            { "Nada é vendido ·", "Hiçbir şey satılmaz ·" },
            { "PORTUGUÊS", "PORTUGUÊS" },
            { "TÜRKÇE", "TÜRKÇE" },

            /* avisos da tela de login */
            { "Digite usuário e senha.", "Kullanıcı adını ve şifreyi girin." },
            { "Conectando...", "Bağlanılıyor..." },
            { "Criando conta...", "Hesap oluşturuluyor..." },
            { "Conta criada! Abrindo o jogo...", "Hesap oluşturuldu! Oyun açılıyor..." },
            { "Abrindo o jogo...", "Oyun açılıyor..." },
            { "Erro inesperado: ", "Beklenmeyen hata: " },
            { "Usuário: 3 a 16 letras, números ou _.", "Kullanıcı adı: 3-16 harf, rakam veya _." },
            { "Senha: 6 a 32 caracteres, sem |.", "Şifre: 6-32 karakter, | olmadan." },
            { "As senhas não conferem.", "Şifreler eşleşmiyor." },
            { "Digite um e-mail válido.", "Geçerli bir e-posta girin." },
            { "Aceite os Termos de Uso para continuar.", "Devam etmek için Kullanım Koşulları'nı kabul edin." },
            { "Você saiu do jogo. Entre novamente.", "Oyundan çıktınız. Lütfen tekrar giriş yapın." },
            { "Abra no navegador: ", "Tarayıcıda açın: " },

            /* mensagens de erro do servidor */
            { "Usuário ou senha inválidos.", "Kullanıcı adı veya şifre hatalı." },
            { "Muitas tentativas. Aguarde um pouco e tente de novo.", "Çok fazla deneme. Biraz bekleyip tekrar deneyin." },
            { "Muitas tentativas erradas. Tente novamente em 15 minutos.", "Çok fazla hatalı deneme. 15 dakika sonra tekrar deneyin." },
            { "Esta conta foi banida do Forja Garralia.", "Bu hesap Forja Garralia'ten yasaklandı." },
            { "Requisição inválida. Recarregue a página.", "Geçersiz istek. Sayfayı yenileyin." },
            { "Usuário: 3 a 16 letras, números ou _ (sem espaços ou acentos).", "Kullanıcı adı: 3-16 harf, rakam veya _ (boşluk ve aksan olmadan)." },
            { "Senha: 6 a 32 caracteres, sem o símbolo |.", "Şifre: 6-32 karakter, | simgesi olmadan." },
            { "Este nome de usuário já está em uso.", "Bu kullanıcı adı zaten kullanılıyor." },
            { "Este e-mail já está cadastrado.", "Bu e-posta zaten kayıtlı." },
            { "Não foi possível criar a conta. Tente novamente.", "Hesap oluşturulamadı. Lütfen tekrar deneyin." },
            { "Limite de contas novas atingido. Tente amanhã.", "Yeni hesap sınırına ulaşıldı. Yarın tekrar deneyin." },
            { "Nome de usuário inválido.", "Geçersiz kullanıcı adı." },
            { "Informe a senha.", "Şifreyi girin." },
            { "Dados inválidos. Tente novamente.", "Geçersiz veriler. Lütfen tekrar deneyin." },
            { "Não foi possível concluir a operação. Tente novamente.", "İşlem tamamlanamadı. Lütfen tekrar deneyin." },
            { "Sessão expirada. Entre novamente.", "Oturum süresi doldu. Lütfen tekrar giriş yapın." },
            { "Requisição inválida. Abra o jogo novamente.", "Geçersiz istek. Oyunu yeniden açın." },
            { "Versão do aplicativo desatualizada. Atualize o Forja Garralia.", "Uygulama sürümü eski. Forja Garralia'i güncelleyin." },
            { "Muitas tentativas. Aguarde um minuto.", "Çok fazla deneme. Bir dakika bekleyin." },
            { "Login salvo expirou. Digite a senha.", "Kayıtlı giriş süresi doldu. Şifreyi girin." },
            { "O servidor não respondeu. Verifique sua internet e tente de novo.", "Sunucu yanıt vermedi. İnternet bağlantınızı kontrol edip tekrar deneyin." },
            { "Não foi possível conectar ao servidor Forja Garralia.", "Forja Garralia sunucusuna bağlanılamadı." },
            { "Servidor indisponível (HTTP {0}). Tente mais tarde.", "Sunucu kullanılamıyor (HTTP {0}). Lütfen daha sonra deneyin." },
            { "Resposta inválida do servidor.", "Sunucudan geçersiz yanıt." },
            { "Não foi possível criar a conta.", "Hesap oluşturulamadı." },
            { "Erro de conexão, tente mais tarde", "Bağlantı hatası, lütfen daha sonra deneyin" },
            { "Não foi possível entrar.", "Giriş yapılamadı." },
            { "Não foi possível abrir o jogo.", "Oyun açılamadı." },

            /* abinha do icone */
            { "Sair", "Çıkış" },
            { "Maximizar", "Büyüt" },
            { "Minimizar", "Küçült" },
            { "Configurações", "Ayarlar" },
            { "Múltiplas contas", "Çoklu hesap" },
            { "Reconectar (reiniciar o jogo)", "Yeniden bağlan (oyunu yeniden başlat)" },
            { "Limpar Cache", "Önbelleği temizle" },
            { "Printscreen", "Ekran görüntüsü" },
            { "Som: ON", "Ses: AÇIK" },
            { "Som: OFF", "Ses: KAPALI" },
            { "Qualidade da imagem", "Görüntü kalitesi" },
            { "Alta", "Yüksek" },
            { "Média", "Orta" },
            { "Baixa (PC fraco)", "Düşük (zayıf bilgisayar)" },
            { "Renderização", "Görüntü işleme" },
            { "Direta / GPU (padrão)", "Doğrudan / GPU (varsayılan)" },
            { "Janela (compatibilidade)", "Pencere (uyumluluk)" },
            { "Tela cheia", "Tam ekran" },
            { "Reiniciar o jogo", "Oyunu yeniden başlat" },
            { "Página oficial", "Resmi site" },
            { "Tecla Boss (F9)", "Patron tuşu (F9)" },
            { "Verificar atualizações", "Güncellemeleri denetle" },
            { "Sobre", "Hakkında" },
            { "Sair para o login", "Giriş ekranına dön" },
            { "Dica", "İpucu" },
            { "Confirmar", "Onayla" },
            { "Cancelar", "İptal" },
            { "Fechando o jogo termina, quer mesmo fechar?", "Oyunu kapatmak oturumu sonlandırır, gerçekten kapatmak istiyor musunuz?" },
            { "Não lembrar de novo", "Bir daha sorma" },
            { "Não foi possível salvar a imagem: ", "Görüntü kaydedilemedi: " },
            { "Limpeza de cache e cookies", "Önbellek ve çerez temizliği" },
            { "Tente reparar se você não conseguir entrar no jogo!\n\nLimpar o cache do jogo e recarregar agora?", "Oyuna giremiyorsanız onarmayı deneyin!\n\nOyun önbelleği temizlensin ve şimdi yeniden yüklensin mi?" },
            { "Reparado", "Onarıldı" },
            { "Clique em Concluir para recarregar o jogo!", "Oyunu yeniden yüklemek için Tamam'a tıklayın!" },
            { "Clique F9 para ocultar a tela atual, clique novamente para exibi-la.", "Geçerli ekranı gizlemek için F9'a basın, tekrar basarak gösterin." },
            { "Já é a versão mais recente, não é necessário atualizar.", "Zaten en son sürümdesiniz, güncelleme gerekmiyor." },
            { "Renderização: ", "Görüntü işleme: " },
            { " · Qualidade: ", " · Kalite: " },
            { "F5 reconecta o jogo · F11 tela cheia · F9 tecla boss", "F5 oyunu yeniden bağlar · F11 tam ekran · F9 patron tuşu" },

            /* overlay de conexao perdida */
            { "Conexão perdida", "Bağlantı koptu" },
            { "Reconectar", "Yeniden bağlan" },
            { "A conexão com o jogo caiu.\nSe a sua conta entrou em outro lugar, reconectar vai desconectar o outro.", "Oyun bağlantısı koptu.\nHesabınız başka bir yerden girildiyse, yeniden bağlanmak diğerini çıkarır." },
            { "Reconectando...", "Yeniden bağlanılıyor..." },
            { "Sessão encerrada. Entre novamente.", "Oturum sonlandı. Lütfen tekrar giriş yapın." },
            { "Não foi possível reconectar: ", "Yeniden bağlanılamadı: " },
            { "Sem conexão com o servidor. Tente de novo.", "Sunucuya bağlantı yok. Tekrar deneyin." },

            /* flash / WebView */
            { "Não foi possível iniciar o Flash Player (ActiveX). Confira se a pasta \"flash\" e o arquivo \"Adobe.Flash.Control.manifest\" estão ao lado do Forja Garralia.exe (extraia o zip inteiro).\n", "Flash Player (ActiveX) başlatılamadı. \"flash\" klasörü ve \"Adobe.Flash.Control.manifest\" dosyasının Forja Garralia.exe ile aynı yerde olduğunu kontrol edin (zip'in tamamını çıkarın).\n" },

            /* ping / status */
            { "Online  ·  {0} ms", "Çevrimiçi  ·  {0} ms" },
            { "Servidor indisponível", "Sunucu kullanılamıyor" },
            { "Conectando…", "Bağlanılıyor…" },

            /* atualizador */
            { "Nova versão detectada", "Yeni sürüm bulundu" },
            { "Nova versão detectada Forja Garralia {0}", "Yeni sürüm bulundu: Forja Garralia {0}" },
            { "Baixar agora", "Şimdi indir" },
            { "Baixando Forja Garralia {0}...", "Forja Garralia {0} indiriliyor..." },
            { "Download concluído. Clique em Instalar.", "İndirme tamamlandı. Yükle'ye tıklayın." },
            { "Instalar", "Yükle" },
            { "Esta atualização é obrigatória para continuar jogando.", "Oynamaya devam etmek için bu güncelleme zorunludur." },
            { "Não foi possível iniciar a instalação: ", "Kurulum başlatılamadı: " },

            { "Arquivos do Flash Player não encontrados:\n", "Flash Player dosyaları bulunamadı:\n" },
            { "Extraia o zip inteiro e abra o Forja Garralia.exe de dentro da pasta.", "Zip dosyasının tamamını çıkarın ve Forja Garralia.exe'yi klasörün içinden açın." },

            /* seletor de FPS (barra de cima) */
            { "FPS (quadros por segundo)", "FPS (saniyedeki kare)" },
            { "25 FPS (padrão do jogo)", "25 FPS (oyunun varsayılanı)" },
            { "{0} FPS (mais fluido, jogo mais rápido)", "{0} FPS (daha akıcı, oyun daha hızlı)" },
            { "FPS (quadros por segundo). 25 = padrão do jogo. Acima de 25 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (saniyedeki kare). 25 = oyunun varsayılanı. 25'in üstünde görüntü daha akıcı olur ve oyun da hızlanır." },
            { "O jogo neste servidor ainda não aceita a troca de FPS. A sua escolha ficou salva e vale assim que o cliente for atualizado.", "Bu sunucudaki oyun henüz FPS değişikliğini desteklemiyor. Seçiminiz kaydedildi ve istemci güncellenince geçerli olacak." },

            /* barrinha de online */
            { "{0} jogadores", "{0} oyuncu" },
            { "offline", "çevrimdışı" },
            { "Esconder a barra", "Çubuğu gizle" },
            { "Mostrar ping, jogadores e som", "Ping, oyuncular ve sesi göster" },
            { "Latência até o servidor do jogo (atualiza a cada 5 s)", "Oyun sunucusuna gecikme (5 sn'de bir güncellenir)" },
            { "Jogadores online no servidor", "Sunucudaki çevrimiçi oyuncular" },
            { "Som do jogo: desligado (clique para ligar)", "Oyun sesi: kapalı (açmak için tıklayın)" },
            { "Som do jogo: ligado (clique para desligar)", "Oyun sesi: açık (kapatmak için tıklayın)" },
            { "Nova conta", "Yeni hesap" },
            { "Entrar com outra conta", "Başka bir hesapla gir" },
            { "Cada aba é uma conta separada, com a sua própria sessão.", "Her sekme ayrı bir hesaptır, kendi oturumu vardır." },
            { "Limite de {0} contas por janela (memória). Feche uma aba para abrir outra.", "Pencere başına en fazla {0} hesap (bellek). Yenisini açmak için bir sekmeyi kapatın." },
            { "Nova conta (aba)", "Yeni hesap (sekme)" },
            { "Nova conta (abre outra aba com login)", "Yeni hesap (giriş ile yeni sekme açar)" },

            /* dicas dos itens da abinha */
            { "A velocidade ficou salva. Neste jogo aberto ela vale ao recarregar: aperte F5 (Reconectar).", "Hız kaydedildi. Açık oyunda yeniden yüklenince geçerli olur: F5'e (Yeniden bağlan) basın." },
            { "FPS (quadros por segundo). 35 = padrão do jogo. Acima de 35 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (saniyedeki kare). 35 = oyunun varsayılanı. 35'in üstünde görüntü daha akıcı olur ve oyun da hızlanır." },
            { "35 FPS (padrão do jogo)", "35 FPS (oyunun varsayılanı)" },
            { "30 FPS (padrão do jogo)", "30 FPS (oyunun varsayılanı)" },

            { "FPS (quadros por segundo). 30 = padrão do jogo. Acima de 30 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (saniyedeki kare). 30 = oyunun varsayılanı. 30'un üstünde görüntü daha akıcı olur ve oyun da hızlanır." },
            { "FPS (quadros por segundo). 35 = padrão do jogo. Acima de 35 a imagem fica mais fluida e o jogo também fica mais rápido. Vale no próximo F5.", "FPS (saniyedeki kare). 35 = oyunun varsayılanı. 35'in üstünde görüntü daha akıcı olur ve oyun da hızlanır. Bir sonraki F5'te geçerli." },
            { "Zoom do jogo (Ctrl + rodinha)", "Oyun yakınlaştırma (Ctrl + fare tekerleği)" },
            { "Botão direito: 100%", "Sağ tık: %100" },
            { "Instale o WebView2 para jogar.", "Oynamak için WebView2 kurun." },

            /* lista de servidores */
            { "Editar (senha)...", "Düzenle (şifre)..." },
            { "último servidor", "son sunucu" },
            { "escolher servidor", "sunucu seç" },
            { "Trocar de servidor...", "Sunucu değiştir..." },
            { "agora: {0}", "şimdi: {0}" },
            { "Entrar em outro servidor...", "Başka bir sunucuya gir..." },
            { "{0} servidores. O último em que você jogou vem marcado.", "{0} sunucu. En son oynadığınız işaretli." },
            { "Último", "Son" },
            { "Recomendado", "Önerilen" },
            { "Online", "Çevrimiçi" },
            { "Offline", "Çevrimdışı" },
            { "Em breve", "Yakında" },
            { "{0} online", "{0} çevrimiçi" },
            { "Seu personagem: {0}", "Karakteriniz: {0}" },
            { "Nv.", "Sv." },
            { "Sem personagem neste servidor (cria um novo ao entrar)", "Bu sunucuda karakter yok (girince yeni oluşturulur)" },
            { "indisponível agora", "şu an kullanılamıyor" },

            /* Cliente Novo / Flash */
            { "Arquivo do launcher não encontrado:\n", "Başlatıcı dosyası bulunamadı:\n" },
            { "Não foi possível abrir o jogo (WebView2).\n", "Oyun açılamadı (WebView2).\n" },
            { "Qualidade: ", "Kalite: " },
            { "Cliente Novo", "Yeni İstemci" },
            { "Jogar com:", "Oynat:" },

            /* contas salvas (tela de login) */
            { "Jogar com", "Oynat" },
            { "Contas", "Hesaplar" },
            { "Adicionar conta", "Hesap ekle" },
            { "Editar conta", "Hesabı düzenle" },
            { "Renomear (apelido)...", "Yeniden adlandır (takma ad)..." },
            { "Editar (senha / cliente)...", "Düzenle (şifre / istemci)..." },
            { "Abrir", "Aç" },
            { "Remover da lista", "Listeden kaldır" },
            { "Esquecer a senha guardada", "Kayıtlı şifreyi unut" },
            { "sem senha", "şifresiz" },
            { "Clique para entrar", "Girmek için tıklayın" },
            { "Sem senha guardada: digite a senha para entrar.", "Kayıtlı şifre yok: girmek için şifreyi yazın." },
            { "Botão direito: renomear / remover", "Sağ tık: yeniden adlandır / kaldır" },
            { "Nenhuma conta salva ainda.\nEntre com \"Lembrar senha\" ou clique em Adicionar.", "Henüz kayıtlı hesap yok.\n\"Şifreyi hatırla\" ile girin veya Ekle'ye tıklayın." },
            { "Esconder o painel de contas", "Hesap panelini gizle" },
            { "Mostrar o painel de contas", "Hesap panelini göster" },
            { "Painel de contas salvas", "Kayıtlı hesaplar paneli" },
            { "Apelido (vazio = usuário)", "Takma ad (boş = kullanıcı)" },
            { "Senha (guardada cifrada pelo Windows)", "Şifre (Windows tarafından şifrelenerek saklanır)" },
            { "Nova senha (vazio = manter a guardada)", "Yeni şifre (boş = kayıtlıyı koru)" },
            { "Digite o usuário da conta.", "Hesabın kullanıcı adını yazın." },
            { "Sem senha guardada: a senha será pedida a cada abertura. Salvar assim mesmo?", "Kayıtlı şifre yok: her açılışta şifre sorulur. Yine de kaydedilsin mi?" },
            { "Remover a conta {0} desta lista? (a conta no jogo não é apagada)", "{0} hesabı bu listeden kaldırılsın mı? (oyundaki hesap silinmez)" },

            /* framerate / OBS (barra de cima) */
            { "FPS livre (sem V-Sync)", "Serbest FPS (V-Sync yok)" },
            { "Compatível com OBS (live/gravação)", "OBS uyumlu (yayın/kayıt)" },
            { "Automático (quando o OBS estiver aberto)", "Otomatik (OBS açıkken)" },
            { "Sempre ligado", "Her zaman açık" },
            { "Desligado (como antes)", "Kapalı (eskisi gibi)" },
            { "Automático: se o OBS (ou Streamlabs) estiver aberto quando você abrir o launcher, o jogo aparece na live/gravação sem mexer no OBS. Abra o OBS antes do launcher. Vale quando você abrir o launcher de novo.", "Otomatik: launcher'ı açtığınızda OBS (veya Streamlabs) açıksa, oyun OBS'de hiçbir ayar yapmadan yayında/kayıtta görünür. OBS'yi launcher'dan önce açın. Launcher'ı yeniden açtığınızda geçerli olur." },
            { "Sempre ligado: o jogo sempre aparece na live/gravação do OBS (pode perder um pouco de FPS). Vale quando você abrir o launcher de novo.", "Her zaman açık: oyun OBS yayınında/kaydında her zaman görünür (biraz FPS kaybı olabilir). Launcher'ı yeniden açtığınızda geçerli olur." },
            { "Desligado: igual à versão anterior. No OBS use Captura de Janela com o método \"Windows 10 (1903 e posterior)\". Vale quando você abrir o launcher de novo.", "Kapalı: önceki sürümle aynı. OBS'de Pencere Yakalama'yı \"Windows 10 (1903 ve sonrası)\" yöntemiyle kullanın. Launcher'ı yeniden açtığınızda geçerli olur." },
            { "120 FPS (só no Cliente Novo)", "120 FPS (yalnız Yeni İstemci)" },
            { "FPS livre ligado (sem limite de quadros / V-Sync). Vale quando você abrir o launcher de novo (F5 não basta: feche e abra o launcher). Se a imagem rasgar ou a placa esquentar demais, desligue.", "Serbest FPS açık (kare sınırı / V-Sync yok). Launcher'ı yeniden açtığınızda geçerli olur (F5 yetmez: launcher'ı kapatıp açın). Görüntü yırtılırsa veya ekran kartı fazla ısınırsa kapatın." },
            { "FPS livre desligado (sincronizado com o monitor). Vale quando você abrir o launcher de novo.", "Serbest FPS kapalı (monitörle eşzamanlı). Launcher'ı yeniden açtığınızda geçerli olur." },

            { "O componente Microsoft Edge WebView2 não foi encontrado neste Windows (ele já vem no Windows 10/11 atualizados).\nAbrir a página oficial da Microsoft para instalar? Depois abra o launcher de novo.", "Microsoft Edge WebView2 bileşeni bu Windows'ta bulunamadı (güncel Windows 10/11 ile birlikte gelir).\nKurmak için Microsoft'un resmi sayfası açılsın mı? Sonra başlatıcıyı yeniden açın." },
            { "O componente Microsoft Edge WebView2 não foi encontrado. Instale-o em: ", "Microsoft Edge WebView2 bileşeni bulunamadı. Şuradan kurun: " },
            { "Instale o WebView2 ou escolha Flash.", "WebView2 kurun veya Flash'ı seçin." },
            { "A tela do jogo parou de responder.", "Oyun ekranı yanıt vermiyor." },
            { "Não foi possível abrir o Cliente Novo (WebView2).\n", "Yeni İstemci (WebView2) açılamadı.\n" },
            { "Motor do jogo (WebView2): ", "Oyun motoru (WebView2): " },
            { "não instalado", "kurulu değil" },
            { " · GPU: ", " · GPU: " },
            { " · FPS livre", " · serbest FPS" },
            { "Fechar esta aba", "Bu sekmeyi kapat" }
        };

        /// <summary>
        /// English table, selected when the code is "en". It uses the same Portuguese keys as the
        /// Turkish table. The rules are the same: exact keys, no duplicate keys, and {0} kept
        /// wherever the Portuguese has it. The values are not all distinct. "Desligado" and
        /// "Offline" both become "Offline", which matters to the reverse search in Pt, because that
        /// search stops at the first key whose value matches.
        /// </summary>
        static readonly Dictionary<string, string> MapEn = new Dictionary<string, string>
        {
            /* login screen */
            { "Escolha o servidor", "Choose a server" },
            { "Escolha um servidor para entrar.", "Choose a server to enter." },
            { "Manutenção", "Maintenance" },
            { "Desligado", "Offline" },
            { "Novo", "New" },
            { "Aberto", "Open" },
            { "último", "last" },
            { "Cadastrar", "Sign up" },
            { "Entrar", "Login" },
            { "ou", "or" },
            { "Usuário (3 a 16: letras, números, _)", "Username (3 to 16: letters, numbers, _)" },
            { "Senha (mínimo 6 caracteres)", "Password (at least 6 characters)" },
            { "Confirmar senha", "Confirm password" },
            { "E-mail", "E-mail" },
            { "Li e aceito os", "I have read and accept the" },
            { "Termos de Uso", "Terms of Use" },
            { "Criar conta", "Create account" },
            { "Usuário", "Username" },
            { "Senha", "Password" },
            { "Lembrar senha neste computador", "Remember password on this computer" },
            { "Ainda não tem conta?\nCrie a sua ao lado — é grátis!", "No account yet?\nCreate one on the left — it's free!" },
            { "Servidor de fãs gratuito e sem fins comerciais.", "Free, non-commercial fan server." },
            { "Nada é vendido ·", "Nothing is sold ·" },
            { "PORTUGUÊS", "PORTUGUÊS" },
            { "TÜRKÇE", "TÜRKÇE" },

            /* login screen warnings */
            { "Digite usuário e senha.", "Enter username and password." },
            { "Conectando...", "Connecting..." },
            { "Criando conta...", "Creating account..." },
            { "Conta criada! Abrindo o jogo...", "Account created! Opening the game..." },
            { "Abrindo o jogo...", "Opening the game..." },
            { "Erro inesperado: ", "Unexpected error: " },
            { "Usuário: 3 a 16 letras, números ou _.", "Username: 3 to 16 letters, numbers or _." },
            { "Senha: 6 a 32 caracteres, sem |.", "Password: 6 to 32 characters, without |." },
            { "As senhas não conferem.", "The passwords do not match." },
            { "Digite um e-mail válido.", "Enter a valid e-mail." },
            { "Aceite os Termos de Uso para continuar.", "Accept the Terms of Use to continue." },
            { "Você saiu do jogo. Entre novamente.", "You left the game. Please log in again." },
            { "Abra no navegador: ", "Open in your browser: " },

            /* server error messages */
            { "Usuário ou senha inválidos.", "Invalid username or password." },
            { "Muitas tentativas. Aguarde um pouco e tente de novo.", "Too many attempts. Wait a little and try again." },
            { "Muitas tentativas erradas. Tente novamente em 15 minutos.", "Too many wrong attempts. Try again in 15 minutes." },
            { "Esta conta foi banida do Forja Garralia.", "This account has been banned from Forja Garralia." },
            { "Requisição inválida. Recarregue a página.", "Invalid request. Reload the page." },
            { "Usuário: 3 a 16 letras, números ou _ (sem espaços ou acentos).", "Username: 3 to 16 letters, numbers or _ (no spaces or accents)." },
            { "Senha: 6 a 32 caracteres, sem o símbolo |.", "Password: 6 to 32 characters, without the | symbol." },
            { "Este nome de usuário já está em uso.", "This username is already in use." },
            { "Este e-mail já está cadastrado.", "This e-mail is already registered." },
            { "Não foi possível criar a conta. Tente novamente.", "Could not create the account. Try again." },
            { "Limite de contas novas atingido. Tente amanhã.", "New account limit reached. Try again tomorrow." },
            { "Nome de usuário inválido.", "Invalid username." },
            { "Informe a senha.", "Enter the password." },
            { "Dados inválidos. Tente novamente.", "Invalid data. Try again." },
            { "Não foi possível concluir a operação. Tente novamente.", "Could not complete the operation. Try again." },
            { "Sessão expirada. Entre novamente.", "Session expired. Log in again." },
            { "Requisição inválida. Abra o jogo novamente.", "Invalid request. Open the game again." },
            { "Versão do aplicativo desatualizada. Atualize o Forja Garralia.", "Outdated app version. Update Forja Garralia." },
            { "Muitas tentativas. Aguarde um minuto.", "Too many attempts. Wait a minute." },
            { "Login salvo expirou. Digite a senha.", "Saved login expired. Enter the password." },
            { "O servidor não respondeu. Verifique sua internet e tente de novo.", "The server did not respond. Check your internet connection and try again." },
            { "Não foi possível conectar ao servidor Forja Garralia.", "Could not connect to the Forja Garralia server." },
            { "Servidor indisponível (HTTP {0}). Tente mais tarde.", "Server unavailable (HTTP {0}). Try again later." },
            { "Resposta inválida do servidor.", "Invalid response from the server." },
            { "Não foi possível criar a conta.", "Could not create the account." },
            { "Erro de conexão, tente mais tarde", "Connection error, try again later" },
            { "Não foi possível entrar.", "Could not log in." },
            { "Não foi possível abrir o jogo.", "Could not open the game." },

            /* tray menu */
            { "Sair", "Exit" },
            { "Maximizar", "Maximize" },
            { "Minimizar", "Minimize" },
            { "Configurações", "Settings" },
            { "Múltiplas contas", "Multiple accounts" },
            { "Reconectar (reiniciar o jogo)", "Reconnect (restart the game)" },
            { "Limpar Cache", "Clear Cache" },
            { "Printscreen", "Screenshot" },
            { "Som: ON", "Sound: ON" },
            { "Som: OFF", "Sound: OFF" },
            { "Qualidade da imagem", "Image quality" },
            { "Alta", "High" },
            { "Média", "Medium" },
            { "Baixa (PC fraco)", "Low (weak PC)" },
            { "Renderização", "Rendering" },
            { "Direta / GPU (padrão)", "Direct / GPU (default)" },
            { "Janela (compatibilidade)", "Window (compatibility)" },
            { "Tela cheia", "Full screen" },
            { "Reiniciar o jogo", "Restart the game" },
            { "Página oficial", "Official website" },
            { "Tecla Boss (F9)", "Boss key (F9)" },
            { "Verificar atualizações", "Check for updates" },
            { "Sobre", "About" },
            { "Sair para o login", "Back to login" },
            { "Dica", "Tip" },
            { "Confirmar", "Confirm" },
            { "Cancelar", "Cancel" },
            { "Fechando o jogo termina, quer mesmo fechar?", "Closing ends the game, do you really want to close?" },
            { "Não lembrar de novo", "Don't ask again" },
            { "Não foi possível salvar a imagem: ", "Could not save the image: " },
            { "Limpeza de cache e cookies", "Clear cache and cookies" },
            { "Tente reparar se você não conseguir entrar no jogo!\n\nLimpar o cache do jogo e recarregar agora?", "Try repairing if you can't get into the game!\n\nClear the game cache and reload now?" },
            { "Reparado", "Repaired" },
            { "Clique em Concluir para recarregar o jogo!", "Click OK to reload the game!" },
            { "Clique F9 para ocultar a tela atual, clique novamente para exibi-la.", "Press F9 to hide the current screen, press it again to show it." },
            { "Já é a versão mais recente, não é necessário atualizar.", "You already have the latest version, no update needed." },
            { "Renderização: ", "Rendering: " },
            { " · Qualidade: ", " · Quality: " },
            { "F5 reconecta o jogo · F11 tela cheia · F9 tecla boss", "F5 reconnects the game · F11 full screen · F9 boss key" },

            /* connection lost overlay */
            { "Conexão perdida", "Connection lost" },
            { "Reconectar", "Reconnect" },
            { "A conexão com o jogo caiu.\nSe a sua conta entrou em outro lugar, reconectar vai desconectar o outro.", "The connection to the game dropped.\nIf your account logged in somewhere else, reconnecting will disconnect the other one." },
            { "Reconectando...", "Reconnecting..." },
            { "Sessão encerrada. Entre novamente.", "Session ended. Please log in again." },
            { "Não foi possível reconectar: ", "Could not reconnect: " },
            { "Sem conexão com o servidor. Tente de novo.", "No connection to the server. Try again." },

            /* flash / WebView */
            { "Não foi possível iniciar o Flash Player (ActiveX). Confira se a pasta \"flash\" e o arquivo \"Adobe.Flash.Control.manifest\" estão ao lado do Forja Garralia.exe (extraia o zip inteiro).\n", "Could not start Flash Player (ActiveX). Check that the \"flash\" folder and the \"Adobe.Flash.Control.manifest\" file are next to Forja Garralia.exe (extract the whole zip).\n" },

            /* ping / status */
            { "Online  ·  {0} ms", "Online  ·  {0} ms" },
            { "Servidor indisponível", "Server unavailable" },
            { "Conectando…", "Connecting…" },

            /* updater */
            { "Nova versão detectada", "New version found" },
            { "Nova versão detectada Forja Garralia {0}", "New version found: Forja Garralia {0}" },
            { "Baixar agora", "Download now" },
            { "Baixando Forja Garralia {0}...", "Downloading Forja Garralia {0}..." },
            { "Download concluído. Clique em Instalar.", "Download complete. Click Install." },
            { "Instalar", "Install" },
            { "Esta atualização é obrigatória para continuar jogando.", "This update is required to keep playing." },
            { "Não foi possível iniciar a instalação: ", "Could not start the installation: " },

            { "Arquivos do Flash Player não encontrados:\n", "Flash Player files not found:\n" },
            { "Extraia o zip inteiro e abra o Forja Garralia.exe de dentro da pasta.", "Extract the whole zip and open Forja Garralia.exe from inside the folder." },

            /* FPS picker (top bar) */
            { "FPS (quadros por segundo)", "FPS (frames per second)" },
            { "25 FPS (padrão do jogo)", "25 FPS (game default)" },
            { "{0} FPS (mais fluido, jogo mais rápido)", "{0} FPS (smoother, faster game)" },
            { "FPS (quadros por segundo). 25 = padrão do jogo. Acima de 25 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (frames per second). 25 = game default. Above 25 the picture is smoother and the game also runs faster." },
            { "O jogo neste servidor ainda não aceita a troca de FPS. A sua escolha ficou salva e vale assim que o cliente for atualizado.", "The game on this server does not accept FPS changes yet. Your choice was saved and applies as soon as the client is updated." },

            /* online bar */
            { "{0} jogadores", "{0} players" },
            { "offline", "offline" },
            { "Esconder a barra", "Hide the bar" },
            { "Mostrar ping, jogadores e som", "Show ping, players and sound" },
            { "Latência até o servidor do jogo (atualiza a cada 5 s)", "Latency to the game server (updates every 5 s)" },
            { "Jogadores online no servidor", "Players online on the server" },
            { "Som do jogo: desligado (clique para ligar)", "Game sound: off (click to turn on)" },
            { "Som do jogo: ligado (clique para desligar)", "Game sound: on (click to mute)" },
            { "Nova conta", "New account" },
            { "Entrar com outra conta", "Log in with another account" },
            { "Cada aba é uma conta separada, com a sua própria sessão.", "Each tab is a separate account with its own session." },
            { "Limite de {0} contas por janela (memória). Feche uma aba para abrir outra.", "Limit of {0} accounts per window (memory). Close a tab to open another." },
            { "Nova conta (aba)", "New account (tab)" },
            { "Nova conta (abre outra aba com login)", "New account (opens another tab with a login)" },

            /* settings tips */
            { "A velocidade ficou salva. Neste jogo aberto ela vale ao recarregar: aperte F5 (Reconectar).", "The speed was saved. In the open game it applies after a reload: press F5 (Reconnect)." },
            { "FPS (quadros por segundo). 35 = padrão do jogo. Acima de 35 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (frames per second). 35 = game default. Above 35 the picture is smoother and the game also runs faster." },
            { "35 FPS (padrão do jogo)", "35 FPS (game default)" },
            { "30 FPS (padrão do jogo)", "30 FPS (game default)" },

            { "FPS (quadros por segundo). 30 = padrão do jogo. Acima de 30 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (frames per second). 30 = game default. Above 30 the picture is smoother and the game also runs faster." },
            { "FPS (quadros por segundo). 35 = padrão do jogo. Acima de 35 a imagem fica mais fluida e o jogo também fica mais rápido. Vale no próximo F5.", "FPS (frames per second). 35 = game default. Above 35 the picture is smoother and the game also runs faster. Applies on the next F5." },
            { "Zoom do jogo (Ctrl + rodinha)", "Game zoom (Ctrl + mouse wheel)" },
            { "Botão direito: 100%", "Right click: 100%" },
            { "Instale o WebView2 para jogar.", "Install WebView2 to play." },

            /* server list */
            { "Editar (senha)...", "Edit (password)..." },
            { "último servidor", "last server" },
            { "escolher servidor", "choose server" },
            { "Trocar de servidor...", "Switch server..." },
            { "agora: {0}", "now: {0}" },
            { "Entrar em outro servidor...", "Enter another server..." },
            { "{0} servidores. O último em que você jogou vem marcado.", "{0} servers. The last one you played is selected." },
            { "Último", "Last" },
            { "Recomendado", "Recommended" },
            { "Online", "Online" },
            { "Offline", "Offline" },
            { "Em breve", "Coming soon" },
            { "{0} online", "{0} online" },
            { "Seu personagem: {0}", "Your character: {0}" },
            { "Nv.", "Lv." },
            { "Sem personagem neste servidor (cria um novo ao entrar)", "No character on this server (a new one is created on entry)" },
            { "indisponível agora", "unavailable now" },

            /* New Client / Flash */
            { "Arquivo do launcher não encontrado:\n", "Launcher file not found:\n" },
            { "Não foi possível abrir o jogo (WebView2).\n", "Could not open the game (WebView2).\n" },
            { "Qualidade: ", "Quality: " },
            { "Cliente Novo", "New Client" },
            { "Jogar com:", "Play with:" },

            /* saved accounts (login screen) */
            { "Jogar com", "Play with" },
            { "Contas", "Accounts" },
            { "Adicionar conta", "Add account" },
            { "Editar conta", "Edit account" },
            { "Renomear (apelido)...", "Rename (nickname)..." },
            { "Editar (senha / cliente)...", "Edit (password / client)..." },
            { "Abrir", "Open" },
            { "Remover da lista", "Remove from list" },
            { "Esquecer a senha guardada", "Forget the saved password" },
            { "sem senha", "no password" },
            { "Clique para entrar", "Click to enter" },
            { "Sem senha guardada: digite a senha para entrar.", "No saved password: type the password to enter." },
            { "Botão direito: renomear / remover", "Right click: rename / remove" },
            { "Nenhuma conta salva ainda.\nEntre com \"Lembrar senha\" ou clique em Adicionar.", "No saved account yet.\nLog in with \"Remember password\" or click Add." },
            { "Esconder o painel de contas", "Hide the accounts panel" },
            { "Mostrar o painel de contas", "Show the accounts panel" },
            { "Painel de contas salvas", "Saved accounts panel" },
            { "Apelido (vazio = usuário)", "Nickname (empty = username)" },
            { "Senha (guardada cifrada pelo Windows)", "Password (stored encrypted by Windows)" },
            { "Nova senha (vazio = manter a guardada)", "New password (empty = keep the saved one)" },
            { "Digite o usuário da conta.", "Type the account's username." },
            { "Sem senha guardada: a senha será pedida a cada abertura. Salvar assim mesmo?", "No saved password: it will be asked every time. Save anyway?" },
            { "Remover a conta {0} desta lista? (a conta no jogo não é apagada)", "Remove account {0} from this list? (the game account is not deleted)" },

            /* framerate / OBS (top bar) */
            { "FPS livre (sem V-Sync)", "Free FPS (no V-Sync)" },
            { "Compatível com OBS (live/gravação)", "OBS compatible (stream/recording)" },
            { "Automático (quando o OBS estiver aberto)", "Automatic (when OBS is open)" },
            { "Sempre ligado", "Always on" },
            { "Desligado (como antes)", "Off (as before)" },
            { "Automático: se o OBS (ou Streamlabs) estiver aberto quando você abrir o launcher, o jogo aparece na live/gravação sem mexer no OBS. Abra o OBS antes do launcher. Vale quando você abrir o launcher de novo.", "Automatic: if OBS (or Streamlabs) is open when you open the launcher, the game shows up in the stream/recording without touching OBS. Open OBS before the launcher. Takes effect when you open the launcher again." },
            { "Sempre ligado: o jogo sempre aparece na live/gravação do OBS (pode perder um pouco de FPS). Vale quando você abrir o launcher de novo.", "Always on: the game always shows up in the OBS stream/recording (may lose a little FPS). Takes effect when you open the launcher again." },
            { "Desligado: igual à versão anterior. No OBS use Captura de Janela com o método \"Windows 10 (1903 e posterior)\". Vale quando você abrir o launcher de novo.", "Off: same as the previous version. In OBS use Window Capture with the \"Windows 10 (1903 and up)\" method. Takes effect when you open the launcher again." },
            { "120 FPS (só no Cliente Novo)", "120 FPS (New Client only)" },
            { "FPS livre ligado (sem limite de quadros / V-Sync). Vale quando você abrir o launcher de novo (F5 não basta: feche e abra o launcher). Se a imagem rasgar ou a placa esquentar demais, desligue.", "Free FPS on (no frame limit / V-Sync). Applies when you open the launcher again (F5 is not enough: close and reopen the launcher). If the image tears or the graphics card gets too hot, turn it off." },
            { "FPS livre desligado (sincronizado com o monitor). Vale quando você abrir o launcher de novo.", "Free FPS off (synced with the monitor). Applies when you open the launcher again." },

            { "O componente Microsoft Edge WebView2 não foi encontrado neste Windows (ele já vem no Windows 10/11 atualizados).\nAbrir a página oficial da Microsoft para instalar? Depois abra o launcher de novo.", "The Microsoft Edge WebView2 component was not found on this Windows (it ships with up-to-date Windows 10/11).\nOpen Microsoft's official page to install it? Then open the launcher again." },
            { "O componente Microsoft Edge WebView2 não foi encontrado. Instale-o em: ", "The Microsoft Edge WebView2 component was not found. Install it from: " },
            { "Instale o WebView2 ou escolha Flash.", "Install WebView2 or choose Flash." },
            { "A tela do jogo parou de responder.", "The game screen stopped responding." },
            { "Não foi possível abrir o Cliente Novo (WebView2).\n", "Could not open the New Client (WebView2).\n" },
            { "Motor do jogo (WebView2): ", "Game engine (WebView2): " },
            { "não instalado", "not installed" },
            { " · GPU: ", " · GPU: " },
            { " · FPS livre", " · free FPS" },
            { "Fechar esta aba", "Close this tab" }
        };

        /// <summary>
        /// Spanish table, selected when the code is "es". Several values are the same as their
        /// Portuguese keys, for example "Maximizar", "Reconectar", "Conectando..." and "Nv.". In
        /// those cases the Spanish and Portuguese screens show identical text, and Pt returns the
        /// text unchanged. The same rules on exact keys, duplicate keys and placeholders apply as
        /// for the other two tables.
        /// </summary>
        static readonly Dictionary<string, string> MapEs = new Dictionary<string, string>
        {
            /* pantalla de login */
            { "Escolha o servidor", "Elige el servidor" },
            { "Escolha um servidor para entrar.", "Elige un servidor para entrar." },
            { "Manutenção", "Mantenimiento" },
            { "Desligado", "Apagado" },
            { "Novo", "Nuevo" },
            { "Aberto", "Abierto" },
            { "último", "último" },
            { "Cadastrar", "Registrarse" },
            { "Entrar", "Ingresar" },
            { "ou", "o" },
            { "Usuário (3 a 16: letras, números, _)", "Usuario (3 a 16: letras, números, _)" },
            { "Senha (mínimo 6 caracteres)", "Contraseña (mínimo 6 caracteres)" },
            { "Confirmar senha", "Confirmar contraseña" },
            { "E-mail", "Correo electrónico" },
            { "Li e aceito os", "He leído y acepto los" },
            { "Termos de Uso", "Términos de Uso" },
            { "Criar conta", "Crear cuenta" },
            { "Usuário", "Usuario" },
            { "Senha", "Contraseña" },
            { "Lembrar senha neste computador", "Recordar contraseña en este equipo" },
            { "Ainda não tem conta?\nCrie a sua ao lado — é grátis!", "¿Aún no tienes cuenta?\nCréala al lado — ¡es gratis!" },
            { "Servidor de fãs gratuito e sem fins comerciais.", "Servidor de fans gratuito y sin fines de lucro." },
            { "Nada é vendido ·", "No se vende nada ·" },
            { "PORTUGUÊS", "PORTUGUÊS" },
            { "TÜRKÇE", "TÜRKÇE" },

            /* avisos de la pantalla de login */
            { "Digite usuário e senha.", "Escribe usuario y contraseña." },
            { "Conectando...", "Conectando..." },
            { "Criando conta...", "Creando cuenta..." },
            { "Conta criada! Abrindo o jogo...", "¡Cuenta creada! Abriendo el juego..." },
            { "Abrindo o jogo...", "Abriendo el juego..." },
            { "Erro inesperado: ", "Error inesperado: " },
            { "Usuário: 3 a 16 letras, números ou _.", "Usuario: 3 a 16 letras, números o _." },
            { "Senha: 6 a 32 caracteres, sem |.", "Contraseña: 6 a 32 caracteres, sin |." },
            { "As senhas não conferem.", "Las contraseñas no coinciden." },
            { "Digite um e-mail válido.", "Escribe un correo electrónico válido." },
            { "Aceite os Termos de Uso para continuar.", "Acepta los Términos de Uso para continuar." },
            { "Você saiu do jogo. Entre novamente.", "Saliste del juego. Ingresa de nuevo." },
            { "Abra no navegador: ", "Abre en el navegador: " },

            /* mensajes de error del servidor */
            { "Usuário ou senha inválidos.", "Usuario o contraseña inválidos." },
            { "Muitas tentativas. Aguarde um pouco e tente de novo.", "Demasiados intentos. Espera un poco e inténtalo de nuevo." },
            { "Muitas tentativas erradas. Tente novamente em 15 minutos.", "Demasiados intentos fallidos. Inténtalo de nuevo en 15 minutos." },
            { "Esta conta foi banida do Forja Garralia.", "Esta cuenta fue baneada de Forja Garralia." },
            { "Requisição inválida. Recarregue a página.", "Solicitud inválida. Recarga la página." },
            { "Usuário: 3 a 16 letras, números ou _ (sem espaços ou acentos).", "Usuario: 3 a 16 letras, números o _ (sin espacios ni acentos)." },
            { "Senha: 6 a 32 caracteres, sem o símbolo |.", "Contraseña: 6 a 32 caracteres, sin el símbolo |." },
            { "Este nome de usuário já está em uso.", "Este nombre de usuario ya está en uso." },
            { "Este e-mail já está cadastrado.", "Este correo electrónico ya está registrado." },
            { "Não foi possível criar a conta. Tente novamente.", "No se pudo crear la cuenta. Inténtalo de nuevo." },
            { "Limite de contas novas atingido. Tente amanhã.", "Se alcanzó el límite de cuentas nuevas. Inténtalo mañana." },
            { "Nome de usuário inválido.", "Nombre de usuario inválido." },
            { "Informe a senha.", "Indica la contraseña." },
            { "Dados inválidos. Tente novamente.", "Datos inválidos. Inténtalo de nuevo." },
            { "Não foi possível concluir a operação. Tente novamente.", "No se pudo completar la operación. Inténtalo de nuevo." },
            { "Sessão expirada. Entre novamente.", "Sesión expirada. Ingresa de nuevo." },
            { "Requisição inválida. Abra o jogo novamente.", "Solicitud inválida. Abre el juego de nuevo." },
            { "Versão do aplicativo desatualizada. Atualize o Forja Garralia.", "Versión de la aplicación desactualizada. Actualiza Forja Garralia." },
            { "Muitas tentativas. Aguarde um minuto.", "Demasiados intentos. Espera un minuto." },
            { "Login salvo expirou. Digite a senha.", "El acceso guardado expiró. Escribe la contraseña." },
            { "O servidor não respondeu. Verifique sua internet e tente de novo.", "El servidor no respondió. Revisa tu conexión a internet e inténtalo de nuevo." },
            { "Não foi possível conectar ao servidor Forja Garralia.", "No se pudo conectar al servidor de Forja Garralia." },
            { "Servidor indisponível (HTTP {0}). Tente mais tarde.", "Servidor no disponible (HTTP {0}). Inténtalo más tarde." },
            { "Resposta inválida do servidor.", "Respuesta inválida del servidor." },
            { "Não foi possível criar a conta.", "No se pudo crear la cuenta." },
            { "Erro de conexão, tente mais tarde", "Error de conexión, inténtalo más tarde" },
            { "Não foi possível entrar.", "No se pudo ingresar." },
            { "Não foi possível abrir o jogo.", "No se pudo abrir el juego." },

            /* menú de la bandeja */
            { "Sair", "Salir" },
            { "Maximizar", "Maximizar" },
            { "Minimizar", "Minimizar" },
            { "Configurações", "Configuración" },
            { "Múltiplas contas", "Múltiples cuentas" },
            { "Reconectar (reiniciar o jogo)", "Reconectar (reiniciar el juego)" },
            { "Limpar Cache", "Limpiar caché" },
            { "Printscreen", "Captura de pantalla" },
            { "Som: ON", "Sonido: ON" },
            { "Som: OFF", "Sonido: OFF" },
            { "Qualidade da imagem", "Calidad de imagen" },
            { "Alta", "Alta" },
            { "Média", "Media" },
            { "Baixa (PC fraco)", "Baja (PC débil)" },
            { "Renderização", "Renderizado" },
            { "Direta / GPU (padrão)", "Directo / GPU (predeterminado)" },
            { "Janela (compatibilidade)", "Ventana (compatibilidad)" },
            { "Tela cheia", "Pantalla completa" },
            { "Reiniciar o jogo", "Reiniciar el juego" },
            { "Página oficial", "Página oficial" },
            { "Tecla Boss (F9)", "Tecla jefe (F9)" },
            { "Verificar atualizações", "Buscar actualizaciones" },
            { "Sobre", "Acerca de" },
            { "Sair para o login", "Volver al inicio de sesión" },
            { "Dica", "Aviso" },
            { "Confirmar", "Confirmar" },
            { "Cancelar", "Cancelar" },
            { "Fechando o jogo termina, quer mesmo fechar?", "Cerrar termina el juego, ¿seguro que quieres cerrar?" },
            { "Não lembrar de novo", "No volver a preguntar" },
            { "Não foi possível salvar a imagem: ", "No se pudo guardar la imagen: " },
            { "Limpeza de cache e cookies", "Limpieza de caché y cookies" },
            { "Tente reparar se você não conseguir entrar no jogo!\n\nLimpar o cache do jogo e recarregar agora?", "¡Intenta reparar si no puedes entrar al juego!\n\n¿Limpiar la caché del juego y recargar ahora?" },
            { "Reparado", "Reparado" },
            { "Clique em Concluir para recarregar o jogo!", "¡Haz clic en Aceptar para recargar el juego!" },
            { "Clique F9 para ocultar a tela atual, clique novamente para exibi-la.", "Pulsa F9 para ocultar la pantalla actual y vuelve a pulsarla para mostrarla." },
            { "Já é a versão mais recente, não é necessário atualizar.", "Ya tienes la versión más reciente, no es necesario actualizar." },
            { "Renderização: ", "Renderizado: " },
            { " · Qualidade: ", " · Calidad: " },
            { "F5 reconecta o jogo · F11 tela cheia · F9 tecla boss", "F5 reconecta el juego · F11 pantalla completa · F9 tecla jefe" },

            /* aviso de conexión perdida */
            { "Conexão perdida", "Conexión perdida" },
            { "Reconectar", "Reconectar" },
            { "A conexão com o jogo caiu.\nSe a sua conta entrou em outro lugar, reconectar vai desconectar o outro.", "Se perdió la conexión con el juego.\nSi tu cuenta ingresó en otro lugar, reconectar desconectará la otra." },
            { "Reconectando...", "Reconectando..." },
            { "Sessão encerrada. Entre novamente.", "Sesión finalizada. Ingresa de nuevo." },
            { "Não foi possível reconectar: ", "No se pudo reconectar: " },
            { "Sem conexão com o servidor. Tente de novo.", "Sin conexión con el servidor. Inténtalo de nuevo." },

            /* flash / WebView */
            { "Não foi possível iniciar o Flash Player (ActiveX). Confira se a pasta \"flash\" e o arquivo \"Adobe.Flash.Control.manifest\" estão ao lado do Forja Garralia.exe (extraia o zip inteiro).\n", "No se pudo iniciar Flash Player (ActiveX). Comprueba que la carpeta \"flash\" y el archivo \"Adobe.Flash.Control.manifest\" estén junto a Forja Garralia.exe (extrae el zip completo).\n" },

            /* ping / estado */
            { "Online  ·  {0} ms", "En línea  ·  {0} ms" },
            { "Servidor indisponível", "Servidor no disponible" },
            { "Conectando…", "Conectando…" },

            /* actualizador */
            { "Nova versão detectada", "Nueva versión detectada" },
            { "Nova versão detectada Forja Garralia {0}", "Nueva versión detectada: Forja Garralia {0}" },
            { "Baixar agora", "Descargar ahora" },
            { "Baixando Forja Garralia {0}...", "Descargando Forja Garralia {0}..." },
            { "Download concluído. Clique em Instalar.", "Descarga completada. Haz clic en Instalar." },
            { "Instalar", "Instalar" },
            { "Esta atualização é obrigatória para continuar jogando.", "Esta actualización es obligatoria para seguir jugando." },
            { "Não foi possível iniciar a instalação: ", "No se pudo iniciar la instalación: " },

            { "Arquivos do Flash Player não encontrados:\n", "No se encontraron los archivos de Flash Player:\n" },
            { "Extraia o zip inteiro e abra o Forja Garralia.exe de dentro da pasta.", "Extrae el zip completo y abre Forja Garralia.exe desde dentro de la carpeta." },

            /* selector de FPS (barra superior) */
            { "FPS (quadros por segundo)", "FPS (fotogramas por segundo)" },
            { "25 FPS (padrão do jogo)", "25 FPS (predeterminado del juego)" },
            { "{0} FPS (mais fluido, jogo mais rápido)", "{0} FPS (más fluido, juego más rápido)" },
            { "FPS (quadros por segundo). 25 = padrão do jogo. Acima de 25 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (fotogramas por segundo). 25 = predeterminado del juego. Por encima de 25 la imagen es más fluida y el juego también va más rápido." },
            { "O jogo neste servidor ainda não aceita a troca de FPS. A sua escolha ficou salva e vale assim que o cliente for atualizado.", "El juego en este servidor todavía no acepta el cambio de FPS. Tu elección quedó guardada y se aplicará cuando se actualice el cliente." },

            /* barrita de online */
            { "{0} jogadores", "{0} jugadores" },
            { "offline", "sin conexión" },
            { "Esconder a barra", "Ocultar la barra" },
            { "Mostrar ping, jogadores e som", "Mostrar ping, jugadores y sonido" },
            { "Latência até o servidor do jogo (atualiza a cada 5 s)", "Latencia al servidor del juego (se actualiza cada 5 s)" },
            { "Jogadores online no servidor", "Jugadores en línea en el servidor" },
            { "Som do jogo: desligado (clique para ligar)", "Sonido del juego: desactivado (clic para activar)" },
            { "Som do jogo: ligado (clique para desligar)", "Sonido del juego: activado (clic para silenciar)" },
            { "Nova conta", "Nueva cuenta" },
            { "Entrar com outra conta", "Entrar con otra cuenta" },
            { "Cada aba é uma conta separada, com a sua própria sessão.", "Cada pestaña es una cuenta distinta, con su propia sesión." },
            { "Limite de {0} contas por janela (memória). Feche uma aba para abrir outra.", "Límite de {0} cuentas por ventana (memoria). Cierra una pestaña para abrir otra." },
            { "Nova conta (aba)", "Nueva cuenta (pestaña)" },
            { "Nova conta (abre outra aba com login)", "Nueva cuenta (abre otra pestaña con inicio de sesión)" },

            /* consejos de la barra */
            { "A velocidade ficou salva. Neste jogo aberto ela vale ao recarregar: aperte F5 (Reconectar).", "La velocidad quedó guardada. En el juego abierto vale al recargar: pulsa F5 (Reconectar)." },
            { "FPS (quadros por segundo). 35 = padrão do jogo. Acima de 35 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (fotogramas por segundo). 35 = predeterminado del juego. Por encima de 35 la imagen es más fluida y el juego también va más rápido." },
            { "35 FPS (padrão do jogo)", "35 FPS (predeterminado del juego)" },
            { "30 FPS (padrão do jogo)", "30 FPS (predeterminado del juego)" },

            { "FPS (quadros por segundo). 30 = padrão do jogo. Acima de 30 a imagem fica mais fluida e o jogo também fica mais rápido.", "FPS (fotogramas por segundo). 30 = predeterminado del juego. Por encima de 30 la imagen es más fluida y el juego también va más rápido." },
            { "FPS (quadros por segundo). 35 = padrão do jogo. Acima de 35 a imagem fica mais fluida e o jogo também fica mais rápido. Vale no próximo F5.", "FPS (fotogramas por segundo). 35 = predeterminado del juego. Por encima de 35 la imagen es más fluida y el juego también va más rápido. Vale en el próximo F5." },
            { "Zoom do jogo (Ctrl + rodinha)", "Zoom del juego (Ctrl + rueda del ratón)" },
            { "Botão direito: 100%", "Clic derecho: 100%" },
            { "Instale o WebView2 para jogar.", "Instala WebView2 para jugar." },

            /* lista de servidores */
            { "Editar (senha)...", "Editar (contraseña)..." },
            { "último servidor", "último servidor" },
            { "escolher servidor", "elegir servidor" },
            { "Trocar de servidor...", "Cambiar de servidor..." },
            { "agora: {0}", "ahora: {0}" },
            { "Entrar em outro servidor...", "Entrar en otro servidor..." },
            { "{0} servidores. O último em que você jogou vem marcado.", "{0} servidores. El último en que jugaste viene marcado." },
            { "Último", "Último" },
            { "Recomendado", "Recomendado" },
            { "Online", "En línea" },
            { "Offline", "Desconectado" },
            { "Em breve", "Próximamente" },
            { "{0} online", "{0} en línea" },
            { "Seu personagem: {0}", "Tu personaje: {0}" },
            { "Nv.", "Nv." },
            { "Sem personagem neste servidor (cria um novo ao entrar)", "Sin personaje en este servidor (se crea uno nuevo al entrar)" },
            { "indisponível agora", "no disponible ahora" },

            /* Cliente Nuevo / Flash */
            { "Arquivo do launcher não encontrado:\n", "Archivo del launcher no encontrado:\n" },
            { "Não foi possível abrir o jogo (WebView2).\n", "No se pudo abrir el juego (WebView2).\n" },
            { "Qualidade: ", "Calidad: " },
            { "Cliente Novo", "Cliente Nuevo" },
            { "Jogar com:", "Jugar con:" },

            /* cuentas guardadas (pantalla de login) */
            { "Jogar com", "Jugar con" },
            { "Contas", "Cuentas" },
            { "Adicionar conta", "Añadir cuenta" },
            { "Editar conta", "Editar cuenta" },
            { "Renomear (apelido)...", "Renombrar (apodo)..." },
            { "Editar (senha / cliente)...", "Editar (contraseña / cliente)..." },
            { "Abrir", "Abrir" },
            { "Remover da lista", "Quitar de la lista" },
            { "Esquecer a senha guardada", "Olvidar la contraseña guardada" },
            { "sem senha", "sin contraseña" },
            { "Clique para entrar", "Clic para entrar" },
            { "Sem senha guardada: digite a senha para entrar.", "Sin contraseña guardada: escribe la contraseña para entrar." },
            { "Botão direito: renomear / remover", "Clic derecho: renombrar / quitar" },
            { "Nenhuma conta salva ainda.\nEntre com \"Lembrar senha\" ou clique em Adicionar.", "Aún no hay cuentas guardadas.\nEntra con \"Recordar contraseña\" o pulsa Añadir." },
            { "Esconder o painel de contas", "Ocultar el panel de cuentas" },
            { "Mostrar o painel de contas", "Mostrar el panel de cuentas" },
            { "Painel de contas salvas", "Panel de cuentas guardadas" },
            { "Apelido (vazio = usuário)", "Apodo (vacío = usuario)" },
            { "Senha (guardada cifrada pelo Windows)", "Contraseña (guardada cifrada por Windows)" },
            { "Nova senha (vazio = manter a guardada)", "Nueva contraseña (vacío = mantener la guardada)" },
            { "Digite o usuário da conta.", "Escribe el usuario de la cuenta." },
            { "Sem senha guardada: a senha será pedida a cada abertura. Salvar assim mesmo?", "Sin contraseña guardada: se pedirá cada vez. ¿Guardar igualmente?" },
            { "Remover a conta {0} desta lista? (a conta no jogo não é apagada)", "¿Quitar la cuenta {0} de esta lista? (la cuenta del juego no se borra)" },

            /* framerate / OBS (barra superior) */
            { "FPS livre (sem V-Sync)", "FPS libre (sin V-Sync)" },
            { "Compatível com OBS (live/gravação)", "Compatible con OBS (directo/grabación)" },
            { "Automático (quando o OBS estiver aberto)", "Automático (cuando OBS esté abierto)" },
            { "Sempre ligado", "Siempre activado" },
            { "Desligado (como antes)", "Desactivado (como antes)" },
            { "Automático: se o OBS (ou Streamlabs) estiver aberto quando você abrir o launcher, o jogo aparece na live/gravação sem mexer no OBS. Abra o OBS antes do launcher. Vale quando você abrir o launcher de novo.", "Automático: si OBS (o Streamlabs) está abierto cuando abres el launcher, el juego aparece en el directo/grabación sin tocar OBS. Abre OBS antes del launcher. Se aplica al volver a abrir el launcher." },
            { "Sempre ligado: o jogo sempre aparece na live/gravação do OBS (pode perder um pouco de FPS). Vale quando você abrir o launcher de novo.", "Siempre activado: el juego siempre aparece en el directo/grabación de OBS (puede perder un poco de FPS). Se aplica al volver a abrir el launcher." },
            { "Desligado: igual à versão anterior. No OBS use Captura de Janela com o método \"Windows 10 (1903 e posterior)\". Vale quando você abrir o launcher de novo.", "Desactivado: igual que la versión anterior. En OBS usa Captura de ventana con el método \"Windows 10 (1903 y posterior)\". Se aplica al volver a abrir el launcher." },
            { "120 FPS (só no Cliente Novo)", "120 FPS (solo Cliente Nuevo)" },
            { "FPS livre ligado (sem limite de quadros / V-Sync). Vale quando você abrir o launcher de novo (F5 não basta: feche e abra o launcher). Se a imagem rasgar ou a placa esquentar demais, desligue.", "FPS libre activado (sin límite de cuadros / V-Sync). Vale cuando abras el launcher de nuevo (F5 no basta: cierra y abre el launcher). Si la imagen se rasga o la tarjeta gráfica se calienta demasiado, desactívalo." },
            { "FPS livre desligado (sincronizado com o monitor). Vale quando você abrir o launcher de novo.", "FPS libre desactivado (sincronizado con el monitor). Vale cuando abras el launcher de nuevo." },

            { "O componente Microsoft Edge WebView2 não foi encontrado neste Windows (ele já vem no Windows 10/11 atualizados).\nAbrir a página oficial da Microsoft para instalar? Depois abra o launcher de novo.", "No se encontró el componente Microsoft Edge WebView2 en este Windows (viene con Windows 10/11 actualizados).\n¿Abrir la página oficial de Microsoft para instalarlo? Después abre el launcher de nuevo." },
            { "O componente Microsoft Edge WebView2 não foi encontrado. Instale-o em: ", "No se encontró el componente Microsoft Edge WebView2. Instálalo en: " },
            { "Instale o WebView2 ou escolha Flash.", "Instala WebView2 o elige Flash." },
            { "A tela do jogo parou de responder.", "La pantalla del juego dejó de responder." },
            { "Não foi possível abrir o Cliente Novo (WebView2).\n", "No se pudo abrir el Cliente Nuevo (WebView2).\n" },
            { "Motor do jogo (WebView2): ", "Motor del juego (WebView2): " },
            { "não instalado", "no instalado" },
            { " · GPU: ", " · GPU: " },
            { " · FPS livre", " · FPS libre" },
            { "Fechar esta aba", "Cerrar esta pestaña" }
        };

        /// <summary>
        /// Main lookup, with the Portuguese text as the argument. It gets the dictionary for the
        /// current language from Cur and returns the mapped text. In every other case it returns
        /// its argument unchanged, so Portuguese text is the fallback. For example, with the code
        /// "tr", T("Sair") gives "Çıkış"; with "pt" it gives "Sair"; and with "tr" a sentence that
        /// is not in Map comes back in Portuguese instead of as an error or an empty string.
        /// </summary>
        public static string T(string pt)
        {
            // Receives the value from TryGetValue; it is only read when TryGetValue has returned
            // true.
            string v;
            // Cur is evaluated once into a local, so the null check and the lookup below both use
            // the same dictionary, even if _code changes between them.
            Dictionary<string, string> cur = Cur;
            // Three cases return the input as it is: Portuguese, where Cur is null; a null
            // argument, which TryGetValue would otherwise reject with an exception; and a key that
            // is not in the table. Null in therefore gives null out.
            if (cur == null || pt == null || !cur.TryGetValue(pt, out v)) return pt;
            // Reached only after a successful lookup, so v holds the translation for the current
            // language.
            return v;
        }

        /// <summary>
        /// Maps the language code to its table: "tr" gives Map, "en" gives MapEn, "es" gives MapEs.
        /// Anything else gives null, and since Set only stores valid codes, that means "pt". T and
        /// Pt both treat null as "no translation needed".
        /// </summary>
        static Dictionary<string, string> Cur
        {
            // The conditionals are checked in order: Turkish first, then English, then Spanish.
            // The final null covers "pt" and, as a guard, any value that did not come through Set.
            get { return _code == "tr" ? Map : (_code == "en" ? MapEn : (_code == "es" ? MapEs : null)); }
        }

        /// <summary>
        /// Translates a format string and then fills in its placeholders, so the Portuguese key
        /// keeps its literal "{0}". For example, with "tr", F("{0} jogadores", 12) looks up "{0}
        /// oyuncu" and returns "12 oyuncu"; with "pt" it returns "12 jogadores". Because
        /// string.Format does the work, a null key throws, and a translated value that refers to an
        /// argument index that was not supplied throws a FormatException. Literal braces in any
        /// entry would also need doubling.
        /// </summary>
        public static string F(string pt, params object[] args)
        {
            // The lookup happens before formatting, because the keys contain the placeholders and
            // not the filled-in values. Formatting first would produce text such as "12
            // jogadores", which no table contains, and the user would see Portuguese.
            return string.Format(T(pt), args);
        }

        /// <summary>
        /// Lookup used for server messages. The argument must be the exact Portuguese sentence; a
        /// message that does not match a key character for character is returned unchanged, in
        /// Portuguese.
        /// </summary>
        public static string Server(string pt)
        {
            // Same result as T: translation for the current language, or the argument unchanged
            // when there is no match or the language is Portuguese.
            return T(pt);
        }

        // reverso: devolve o texto em português a partir do texto já traduzido
        public static string Pt(string text)
        {
            // Reads the current table once. Under Portuguese it is null, and the text is already
            // Portuguese, so no search is needed.
            Dictionary<string, string> cur = Cur;
            // Null text or Portuguese language returns the argument as it is, without searching.
            if (text == null || cur == null) return text;
            // Linear search over every entry, comparing values with exact, case-sensitive string
            // equality, so each call costs time proportional to the size of the table. The first
            // value that matches wins. When two keys share a translation, such as "Desligado" and
            // "Offline" in English, the result depends on the dictionary's enumeration order, not
            // on which key was originally translated.
            foreach (KeyValuePair<string, string> kv in cur)
                if (kv.Value == text) return kv.Key;
            // No value matched, for example text that was never translated or text already in
            // Portuguese, so the argument is returned unchanged instead of null.
            return text;
        }
    }
}
